/*
 * Answers UDP Ping packets with Pong packets that echo the client's sequence and timestamp and add
 * the server's UTC time in milliseconds. RunAsync loops on receive and passes each datagram to
 * HandlePacket on the thread pool without awaiting it, so packets can be handled at the same time
 * and out of order. HandlePacket decodes with PacketCodec and handles only the Ping id; anything
 * else goes to a throttled warning log. Stop cancels the token to end the loop, and Dispose
 * releases the token source and the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Server.Net
{
    public class UdpPingServer : IDisposable
    {
        private readonly UdpClient _udpClient;
        private readonly CancellationTokenSource _cts;
        private bool _isRunning;
        /// <summary>
        /// Starting at MinValue means the first warning is printed; later ones are held back for 10
        /// seconds.
        /// </summary>
        private DateTime _lastUnknownMessageLog = DateTime.MinValue;

        public UdpPingServer(string bindAddress, int port)
        {
            var endPoint = new IPEndPoint(IPAddress.Parse(bindAddress), port);
            _udpClient = new UdpClient(endPoint);
            _cts = new CancellationTokenSource();
            Console.WriteLine($"Listening UDP on {bindAddress}:{port}");
        }

        public async Task RunAsync()
        {
            _isRunning = true;
            while (_isRunning && !_cts.Token.IsCancellationRequested)
            {
                try
                {
                    var result = await _udpClient.ReceiveAsync(_cts.Token);
                    // The task is not awaited, so handling does not delay the next receive;
                    // HandlePacket catches its own exceptions.
                    _ = Task.Run(() => HandlePacket(result.Buffer, result.RemoteEndPoint));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from Stop ends the loop; other receive errors are logged and
                    // the loop keeps going.
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error receiving packet: {ex.Message}");
                }
            }
        }

        private void HandlePacket(byte[] data, IPEndPoint remoteEndPoint)
        {
            try
            {
                if (!PacketCodec.TryDecode(data, out var msgId, out var obj))
                {
                    LogUnknownMessage("Failed to decode packet");
                    return;
                }

                switch (msgId)
                {
                    case NetMsgId.Ping:
                        HandlePing((Ping)obj, remoteEndPoint);
                        break;

                    default:
                        LogUnknownMessage($"Unhandled message type: {msgId}");
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error handling packet: {ex.Message}");
            }
        }

        private void HandlePing(Ping ping, IPEndPoint remoteEndPoint)
        {
            var pong = new Pong
            {
                Seq = ping.Seq,
                ClientTimeMsUtc = ping.ClientTimeMsUtc,
                ServerTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };

            var responseData = PacketCodec.Encode(NetMsgId.Pong, pong);
            // The reply goes synchronously to the sender's endpoint, and the echoed Seq and
            // ClientTimeMsUtc let the client pair it with its ping.
            _udpClient.Send(responseData, responseData.Length, remoteEndPoint);
            Console.WriteLine($"Ping {ping.Seq} from {remoteEndPoint} -> Pong");
        }

        private void LogUnknownMessage(string message)
        {
            var now = DateTime.UtcNow;
            // Example: if a warning is logged at t=0 s, further warnings are dropped until t=10 s.
            if ((now - _lastUnknownMessageLog).TotalSeconds >= 10.0)
            {
                Console.WriteLine($"[Warning] {message}");
                _lastUnknownMessageLog = now;
            }
        }

        public void Stop()
        {
            _isRunning = false;
            _cts.Cancel();
        }

        public void Dispose()
        {
            _cts.Dispose();
            _udpClient.Dispose();
        }
    }
}
