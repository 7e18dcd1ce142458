namespace VelteDor.Shared.Crafting
{
    /// <summary>
    /// The build categories. Like ItemRarity, the enum values
    /// are part of the wire format: they are what the catalogue and the
    /// recipe lookups exchange, so they are pinned with explicit ints.
    /// </summary>
    public enum BuildCategory
    {
        /// <summary>Frame, hull and exterior parts: hull plates, window
        /// plates and frames.</summary>
        Structure = 0,

        /// <summary>Just the Cockpit component - its recipe's single
        /// Control System Module.</summary>
        Cockpit = 1,

        /// <summary>Just the Impulse Drive component - its recipe's single
        /// fusion core, zinc, aluminium and carbon steel.
        /// Engines now sell under this category.</summary>
        Engine = 2,

        /// <summary>Internal cargo.</summary>
        Storage = 3,

        /// <summary>Weapons.</summary>
        Weapon = 4,

        // --- Internal modules, one per module category. The
        // App's cosmetic Machinery slot and any future category need nothing
        // here: their modules are in no recipe and are not buildable.

        /// <summary>The Impulse Module builds (its one fusion core needs the
        /// Internal Engine bay). A deep-harvest target.</summary>
        InternalEngine = 5,

        /// <summary>The Shield Module builds (its one mana transformer needs
        /// the Internal Energy bay). A deep-harvest target.</summary>
        InternalEnergy = 6,

        /// <summary>The Nav Module builds. A deep-harvest target.</summary>
        InternalGeneral = 7,

        /// <summary>The Logic Module builds (its one piece of iron needs the
        /// Internal Computing bay). A deep-harvest target.</summary>
        InternalComputing = 8,
    }
}
