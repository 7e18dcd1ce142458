/*
 * Routes one instance of damage to whichever registry owns the target entity id, logs the hit and
 * starts destruction when a player ship is destroyed. The registries and services are optional and
 * are attached through the Bind methods, so any part left unbound is skipped. Targets are tried in
 * a fixed order: GM structures, then GM spawns, then player sessions.
 */
using VelteDor.Server.Net;
using VelteDor.Shared.Combat;

namespace VelteDor.Server.Services;

/// <summary>Applies turret/instant damage to players, GM structures, and GM spawns with hit logging.</summary>
public class CombatDamageService
{
    private SessionRegistry? _sessions;
    private GmStructureRegistry? _gmStructures;
    private GmSpawnedEntityRegistry? _gmSpawnedEntities;
    private PlayerDestructionService? _destruction;
    private DestructionHandler? _destructionHandler;
    private CombatNotifyService? _combatNotify;

    public void BindCombatRegistries(
        SessionRegistry sessions,
        GmStructureRegistry gmStructures,
        GmSpawnedEntityRegistry? gmSpawnedEntities = null)
    {
        _sessions = sessions;
        _gmStructures = gmStructures;
        _gmSpawnedEntities = gmSpawnedEntities;
    }

    public void BindDestruction(PlayerDestructionService destruction)
    {
        _destruction = destruction;
    }

    public void BindDestructionHandler(DestructionHandler destructionHandler)
    {
        _destructionHandler = destructionHandler;
    }

    public void BindCombatNotify(CombatNotifyService combatNotify)
    {
        _combatNotify = combatNotify;
    }

    public bool TryApplyDamage(
        PlayerSession attacker,
        string sourceName,
        int targetEntityId,
        float damage,
        out CombatHitReport hit)
    {
        hit = default;

        // GM structures are tried first, so an id claimed by both a structure and a player always
        // damages the structure.
        if (_gmStructures != null && _gmStructures.TryApplyDamage(targetEntityId, damage, attacker.PlayerId, out hit))
        {
            LogWeaponHit(attacker, sourceName, hit);
            return true;
        }

        if (_gmSpawnedEntities != null && _gmSpawnedEntities.TryApplyDamage(targetEntityId, damage, attacker.PlayerId, out hit))
        {
            LogWeaponHit(attacker, sourceName, hit);
            // Records when this attacker last hit the spawned entity. Only spawned entities are
            // tagged this way.
            attacker.TaggedNpcUtcByEntityId[targetEntityId] = DateTime.UtcNow;
            return true;
        }

        // Unknown ids and players whose structure is already at or below zero are not damaged, and
        // the method returns false.
        if (_sessions?.GetSessionByPlayerId(targetEntityId) is not { } targetSession ||
            targetSession.CurrentStructure <= 0f)
            return false;

        hit = ShipActionService.ApplyDamageToTarget(targetSession, targetEntityId, damage);
        hit.TargetName = targetSession.PlayerName;
        LogWeaponHit(attacker, sourceName, hit);
        _combatNotify?.NotifyUnderAttack(targetSession, attacker);
        // When both are bound, DestructionHandler takes precedence. PlayerDestructionService is
        // used only when no handler is bound.
        if (hit.TargetDestroyed)
        {
            if (_destructionHandler != null)
                _destructionHandler.OnPlayerDeath(targetSession, attacker);
            else
                _destruction?.TryHandleDestruction(targetSession);
        }

        return true;
    }

    private void LogWeaponHit(PlayerSession attacker, string sourceName, CombatHitReport hit)
    {
        if (!hit.HasHit)
            return;

        // Falls back to the entity id when the hit carries no target name. Shield numbers appear
        // only for targets that have a shield.
        var targetLabel = string.IsNullOrEmpty(hit.TargetName)
            ? $"entity #{hit.TargetEntityId}"
            : hit.TargetName;
        var hpLine = $"structure {hit.TargetStructureCurrent:F0}/{hit.TargetStructureMax:F0}";
        if (hit.TargetShieldMax > 0f)
            hpLine += $", shield {hit.TargetShieldCurrent:F0}/{hit.TargetShieldMax:F0}";

        if (hit.TargetDestroyed)
        {
            Console.WriteLine(
                $"[Combat] {attacker.PlayerName} destroyed {targetLabel} (#{hit.TargetEntityId}) with {sourceName} — {hit.DamageDealt:F1} damage ({hpLine})");
            return;
        }

        Console.WriteLine(
            $"[Combat] {attacker.PlayerName} hit {targetLabel} (#{hit.TargetEntityId}) with {sourceName} for {hit.DamageDealt:F1} — {hpLine}");
    }
}
