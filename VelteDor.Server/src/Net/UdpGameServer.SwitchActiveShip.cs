/*
 * Swaps a client's active ship for another saved slot. The handler checks the session, validates
 * the departing ship's DNA, and then asks the account ship service to switch while holding that
 * account's DNA save lock. On success it updates the session and recalculates stats. It then sends
 * the new visuals to the requester and the zone, and finally replies and pushes an inventory
 * update. Failures send only the response with an error message.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Server.Services;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Server.Net;

public partial class UdpGameServer : IDisposable
{
    private async Task HandleSwitchActiveShipAsync(IPEndPoint remoteEndPoint, SwitchActiveShipRequestPacket packet)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        var response = new SwitchActiveShipResponsePacket { RequestId = packet.RequestId ?? string.Empty };
        if (session == null || !session.IsAuthenticated || _accountShipService == null)
        {
            response.ErrorMessage = "Not authenticated.";
            SendBlueprintPacket(remoteEndPoint, NetMsgId.SwitchActiveShipResponse, response);
            return;
        }

        // When the client sends blank departing DNA, the DNA stored on the session is used, or an
        // empty string if none is stored.
        var departingDna = string.IsNullOrWhiteSpace(packet.DepartingShipVisualDna)
            ? session.ShipVisualDNA ?? string.Empty
            : packet.DepartingShipVisualDna;
            
        if (!ShipVisualDNA.TryValidateDnaString(departingDna, out var validatedDna, out var dnaError))
        {
            response.ErrorMessage = string.IsNullOrWhiteSpace(dnaError) ? "Invalid departing ship configuration." : dnaError;
            SendBlueprintPacket(remoteEndPoint, NetMsgId.SwitchActiveShipResponse, response);
            return;
        }

        // The validated form of the DNA, not the raw input, is what gets saved.
        departingDna = validatedDna;
        // A non-positive active ship id is treated as slot 1; for example, 0 becomes 1.
        var departingSlotId = session.ActiveShipId > 0 ? session.ActiveShipId : 1;
        var saveLock = GetShipDnaSaveLock(session.AccountId);
        // The lock is held across the switch and every follow-up send, so other users of this
        // account's lock wait until the handler finishes.
        await saveLock.WaitAsync();
        try
        {
            var (success, error, newDna, newSlotId) = await _accountShipService.SwitchAsync(
                session.AccountId,
                packet.ShipSlotId,
                departingDna,
                departingSlotId);
            // A reported success that carries no DNA is still treated as a failure, so the session
            // never takes blank DNA.
            if (!success || string.IsNullOrWhiteSpace(newDna))
            {
                response.ErrorMessage = string.IsNullOrWhiteSpace(error) ? "Could not switch ship." : error;
                SendBlueprintPacket(remoteEndPoint, NetMsgId.SwitchActiveShipResponse, response);
                return;
            }

            session.ShipVisualDNA = newDna;
            session.ActiveShipId = newSlotId;
            session.LastShipSwitchUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The inventory update is suppressed here because one is sent after the response.
            await RecalcAndPushShipStatsAsync(session, newDna, remoteEndPoint, sendInventoryUpdate: false);

            var bcast = new UpdateShipVisualsPacket
            {
                EntityId = session.PlayerId,
                DnaString = newDna,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            var bcastBytes = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, bcast);
            // The encoded visuals go straight to the requester as well as to the zone broadcast.
            _udpClient.Send(bcastBytes, bcastBytes.Length, remoteEndPoint);
            await BroadcastToZone(session, bcastBytes);

            response.Success = true;
            response.ActiveShipSlotId = newSlotId;
            response.ShipVisualDna = newDna;
            SendBlueprintPacket(remoteEndPoint, NetMsgId.SwitchActiveShipResponse, response);
            await SendInventoryUpdateNew(session, remoteEndPoint);
        }
        finally
        {
            // The lock is released here even when a switch step throws.
            saveLock.Release();
        }
    }
}
