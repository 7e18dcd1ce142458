/*
 * Caps on automation script size, block count, scripts per city and name length, shared as
 * compile-time constants.
 */
namespace VelteDor.Shared.Automation
{
    /// <summary>How large automation scripts may grow.</summary>
    public static class AutomationLimits
    {
        public const int MaxScriptChars = 8000;
        public const int MaxBlocksPerScript = 60;
        public const int MaxScriptsPerCity = 8;
        public const int MaxNameChars = 40;
    }
}
