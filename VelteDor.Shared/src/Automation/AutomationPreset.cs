namespace VelteDor.Shared.Automation
{
    /// <summary>One automation the editor offers: what it is called and the questions its block answers.</summary>
    public sealed class AutomationPreset
    {
        public string Id = string.Empty;
        public string Title = string.Empty;
        public string Icon = string.Empty;
        /// <summary>The device function a city needs before this automation can run.</summary>
        public int RequiredFunction;
        /// <summary>In the order the block writes and checks them.</summary>
        public AutomationQuestion[] Questions = System.Array.Empty<AutomationQuestion>();
    }

    /// <summary>One question of a preset, answered by a line "key value" in its block.</summary>
    public sealed class AutomationQuestion
    {
        public string Key = string.Empty;
        public AutomationAnswerKind Kind;
        /// <summary>The answer may be "all".</summary>
        public bool AllowAll;
        /// <summary>The answer may be "any".</summary>
        public bool AllowAny;
    }
}
