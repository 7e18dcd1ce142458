/*
 * Says whether a trigger is reported by a client or fired by a server tick.
 */
namespace VelteDor.Server.Services.Events
{
    public enum GameEventTriggerSource
    {
        ClientReported,
        ServerTicked
    }
}
