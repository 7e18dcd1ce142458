/*
 * Describes a game-event trigger: its id, display name, description and firing source.
 */
namespace VelteDor.Server.Services.Events
{
    public interface IGameEventTrigger
    {
        string TriggerId { get; }
        string DisplayName { get; }
        string Description { get; }
        GameEventTriggerSource Source { get; }
    }
}
