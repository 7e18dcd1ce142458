/*
 * Async contract: an event effect runs against a context and returns a result.
 */
using System.Threading.Tasks;

namespace VelteDor.Server.Services.Events
{
    public interface IGameEventEffect
    {
        Task<GameEventEffectResult> ExecuteAsync(GameEventContext context);
    }
}
