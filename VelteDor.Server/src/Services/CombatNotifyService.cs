/*
 * Pushes an UnderAttackNotify packet to the attacked player's endpoint only, for either a player
 * attacker or a caller-given entity id and name. The session registry and send delegate come from
 * the Bind methods and must both be set first, or every notify call returns without sending. Each
 * call resolves the target's endpoint, encodes the message with PacketCodec and passes the bytes
 * to the send delegate.
 */
using System;
using System.Net;
using VelteDor.Server.Net;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Server.Services
{
    /// <summary>被攻击通知：向被打的玩家推送「有人正在攻击你」。</summary>
    public class CombatNotifyService
    {
        private SessionRegistry _sessions;
        private Action<IPEndPoint, byte[]> _send;

        public void BindSessions(SessionRegistry sessions)
        {
            _sessions = sessions;
        }

        public void BindSend(Action<IPEndPoint, byte[]> send)
        {
            _send = send;
        }

        /// <summary>向被攻击方推送「谁正在攻击你」；仅推送给被攻击玩家，不广播。</summary>
        public void NotifyUnderAttack(PlayerSession target, PlayerSession attacker)
        {
            if (_sessions == null || _send == null || target == null || attacker == null) return;
            // A player hitting themselves triggers no notification.
            if (target.PlayerId == attacker.PlayerId) return;
            var ep = _sessions.GetEndpointByPlayerId(target.PlayerId);
            // If the target has no endpoint in the registry, the notification is dropped without
            // error.
            if (ep == null) return;
            var msg = new UnderAttackNotify
            {
                TargetPlayerId = target.PlayerId,
                AttackerEntityId = attacker.PlayerId,
                AttackerName = attacker.PlayerName ?? string.Empty
            };
            var data = PacketCodec.Encode(NetMsgId.UnderAttackNotify, msg);
            _send(ep, data);
        }

        /// <summary>向被攻击方推送「谁正在攻击你」；攻击者为怪物时传实例 InstanceId 与名称。</summary>
        public void NotifyUnderAttack(PlayerSession target, int attackerEntityId, string attackerName)
        {
            // Unlike the player overload, this does not compare the attacker id with the target.
            if (_sessions == null || _send == null || target == null) return;
            var ep = _sessions.GetEndpointByPlayerId(target.PlayerId);
            if (ep == null) return;
            var msg = new UnderAttackNotify
            {
                TargetPlayerId = target.PlayerId,
                AttackerEntityId = attackerEntityId,
                AttackerName = attackerName ?? string.Empty
            };
            var data = PacketCodec.Encode(NetMsgId.UnderAttackNotify, msg);
            _send(ep, data);
        }
    }
}
