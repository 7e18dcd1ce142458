namespace VelteDor.Shared.Automation
{
    /// <summary>What kind of answer an automation question takes.</summary>
    public enum AutomationAnswerKind
    {
        /// <summary>
        /// Explicit values keep each kind's number fixed if members are reordered.
        /// </summary>
        Turret = 0,
        Station = 1,
        Material = 2,
        Enemy = 3,
    }
}
