/*
 * Checks shared client and server code with no database or server: packet framing and decoding,
 * deterministic universe generation, speed-envelope verdicts, city power sums, ship DNA naming,
 * and the reliable UDP layer's recovery of a lost frame. Each test builds its inputs inline and
 * stands alone.
 */
using VelteDor.Shared.Flight;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.Protocol.Transport;
using VelteDor.Shared.World;
using Xunit;

namespace VelteDor.Tests;

public class SharedTests
{
    [Fact]
    public void PacketCodec_frames_a_packet_and_decodes_the_same_values()
    {
        byte[] frame = PacketCodec.Encode(NetMsgId.Ping, new Ping { Seq = 7, ClientTimeMsUtc = 123456789L });

        // The first byte of the frame is 1 for this encoding.
        Assert.Equal(1, frame[0]);
        Assert.True(PacketCodec.TryDecode(frame, out NetMsgId id, out object? message));
        Assert.Equal(NetMsgId.Ping, id);
        var ping = Assert.IsType<Ping>(message);
        Assert.Equal(7, ping.Seq);
        Assert.Equal(123456789L, ping.ClientTimeMsUtc);

        // Changing only that first byte to 2 makes TryDecode reject the whole frame.
        frame[0] = 2;
        Assert.False(PacketCodec.TryDecode(frame, out _, out _));
    }

    [Fact]
    public void PacketCodec_round_trips_a_packet_through_its_custom_formatter()
    {
        // Every field is set to a distinct value so the comparison below catches any field the
        // formatter drops or swaps.
        var sent = new SubmitDesignRequestPacket { DnaString = "dna", Description = "fast", Privacy = "Private", ForSale = true, SalePrice = 250 };

        Assert.True(PacketCodec.TryDecode(PacketCodec.Encode(NetMsgId.SubmitDesignRequest, sent), out _, out object? message));

        var got = Assert.IsType<SubmitDesignRequestPacket>(message);
        Assert.Equal(("dna", "fast", "Private", true, 250), (got.DnaString, got.Description, got.Privacy, got.ForSale, got.SalePrice));
    }

    [Fact]
    public void Universe_generation_is_deterministic_for_a_seed()
    {
        WorldPos a = UniverseGenerator.GetStationLocation(42UL);
        WorldPos b = UniverseGenerator.GetStationLocation(42UL);
        WorldPos other = UniverseGenerator.GetStationLocation(43UL);

        // Positions are compared through ToString: the same seed must match and a neighbouring
        // seed must differ.
        Assert.Equal(a.ToString(), b.ToString());
        Assert.NotEqual(a.ToString(), other.ToString());
    }

    [Fact]
    public void Speed_envelope_flags_a_speed_past_its_cap()
    {
        var limits = new EnvelopeLimits { Mode = MovementMode.Manoeuvre, SpeedMultiplier = 1f };
        double cap = SpeedEnvelope.CapMps(MovementMode.Manoeuvre, 1f);
        var start = new MovementSample { Position = WorldPos.FromMeters(0, 0, 0), TimeSec = 0 };
        // Both samples are 1 s after the start, so they move at half and twice the cap.
        var slow = new MovementSample { Position = WorldPos.FromMeters(cap * 0.5, 0, 0), TimeSec = 1 };
        var fast = new MovementSample { Position = WorldPos.FromMeters(cap * 2, 0, 0), TimeSec = 1 };

        Assert.Equal(EnvelopeVerdict.Ok, SpeedEnvelope.Evaluate(start, slow, limits).Verdict);
        Assert.Equal(EnvelopeVerdict.Violation, SpeedEnvelope.Evaluate(start, fast, limits).Verdict);
    }

    [Fact]
    public void City_economy_sums_device_power_demand_and_storage()
    {
        var counts = new Dictionary<string, int> { ["Crusher"] = 2, ["Energy Cell Bank"] = 1 };
        const float radius = 100f;

        CityGridReport report = CityEconomy.Describe(CityEconomy.Founded(0), counts, radius);

        // Two crushers at 8 each plus the anchor demand for radius 100, compared to 3 decimal
        // places.
        Assert.Equal(2 * 8f + CityEconomy.AnchorDemandPerHour(radius), report.EnergyDemand, 3);
        Assert.Equal(500f, report.EnergyCapacity, 3);
    }

    [Fact]
    public void Ship_dna_keeps_a_ship_name_containing_a_bar()
    {
        // The default starting modules are re-encoded under a name that contains '|', which must
        // come back whole both directly and after NormalizeStoredDna.
        string dna = ShipVisualDNA.Encode(ShipVisualDNA.DecodeModules(ShipVisualDNA.DefaultPlayerStartingDna), "Alpha|Beta");

        Assert.Equal("Alpha|Beta", ShipVisualDNA.GetShipName(dna));
        Assert.Equal("Alpha|Beta", ShipVisualDNA.GetShipName(ShipVisualDNA.NormalizeStoredDna(dna)));
    }

    [Fact]
    public void Reliable_stream_recovers_frames_sent_past_the_reorder_window()
    {
        // A zero resend interval makes every unacknowledged frame due at once in
        // CollectRetransmissions.
        var sender = new ReliableUdpPeer { ResendInterval = TimeSpan.Zero };
        var receiver = new ReliableUdpPeer();
        // Each of the 300 ordered frames carries its own index as four bytes.
        var frames = Enumerable.Range(1, 300)
            .Select(i => sender.Frame(BitConverter.GetBytes(i), UdpChannel.ReliableOrdered)).ToList();
        var got = new List<int>();
        void Deliver(byte[] datagram)
        {
            // Every datagram, resends included, must be accepted; the acks go straight back to the
            // sender so it can clear acknowledged frames.
            Assert.True(receiver.TryUnframe(datagram, datagram.Length, out var delivered, out var acks));
            foreach (var ack in acks) sender.TryUnframe(ack, ack.Length, out _, out _);
            got.AddRange(delivered.Select(p => BitConverter.ToInt32(p, 0)));
        }

        foreach (var frame in frames.Skip(1)) Deliver(frame);   // the first frame is lost
        Deliver(frames[0]);                                      // ...and arrives late
        // Whatever the sender still holds unacknowledged is resent and delivered.
        foreach (var resent in sender.CollectRetransmissions()) Deliver(resent);

        // The exact sequence proves 1 to 300 came out in order, with none missing and none
        // delivered twice.
        Assert.Equal(Enumerable.Range(1, 300), got);
        Assert.Equal(0, sender.UnacknowledgedCount);
    }
}
