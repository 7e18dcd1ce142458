namespace VelteDor.Shared.World
{
    /// <summary>Effects a nebula may carry; no nebula carries any in this version.</summary>
    public enum NebulaModifier : byte
    {
    }
}
