using System.Collections.Generic;
using System.Threading.Tasks;

namespace VelteDor.Server.Services.Events
{
    /// <summary>
    /// Trigger fired by the server's periodic tick rather than by a client message.
    /// </summary>
    public interface IServerTickedTrigger : IGameEventTrigger
    {
        /// <summary>
        /// Returns one context per firing at nowUtc. An empty list means nothing fires on this
        /// tick.
        /// </summary>
        Task<IReadOnlyList<GameEventContext>> EvaluateAsync(System.DateTime nowUtc);
    }
}
