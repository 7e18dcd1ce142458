namespace VelteDor.Server.Services.Events.Effects;

/// <summary>
/// Effect: award a named achievement to the player the event fired for,
/// through the shared <see cref="AchievementReporter"/>.
/// </summary>
public sealed class UnlockAchievementEffect : IGameEventEffect
{
    private readonly AchievementReporter _reporter;
    private readonly string _apiName;

    public UnlockAchievementEffect(AchievementReporter reporter, string apiName)
    {
        _reporter = reporter;
        _apiName = apiName;
    }

    public Task<GameEventEffectResult> ExecuteAsync(GameEventContext context)
    {
        // Without a reporter the effect is skipped and no achievement is awarded.
        if (_reporter is null)
        {
            return Task.FromResult(GameEventEffectResult.Skipped("achievement reporting unavailable"));
        }

        // The award goes to the session that fired, which for entity deaths is the killer.
        _reporter.Report(context.Session, _apiName);
        return Task.FromResult(GameEventEffectResult.Ok());
    }
}
