using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.World;

namespace VelteDor.Server.Net
{
    public partial class UdpGameServer : IDisposable
    {
        /// <summary>
        /// Đo khoảng cách từ người chơi tới các thành phố và đẩy cho người chơi thông tin của
        /// những thành phố ở gần trong cùng sector. Nếu không có thành phố nào trong DB thì gọi là xong.
        /// </summary>
        private async Task TickNearbyCityPresenceAsync()
        {
            // Without a city service the tick does nothing, so the server can run with the city
            // feature turned off.
            if (_playerCityService == null)
                return;

            IReadOnlyList<VelteDor.Data.Entities.PlayerCity> cities;
            try
            {
                // One failed database read skips this whole tick and gets logged, so an exception
                // never reaches the caller's tick loop.
                cities = await _playerCityService.GetAllCitiesAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CityBuilder] Nearby-city tick failed: {ex.Message}");
                return;
            }

            if (cities.Count == 0)
                return;

            // Cities are loaded once per tick and shared across all sessions, which avoids one
            // query per player.
            foreach (var kv in _sessions.GetAll())
            {
                var endpoint = kv.Item1;
                var pSession = kv.Item2;

                // Chỉ tick cho các session đã xác thực
                if (!pSession.IsAuthenticated)
                    continue;

                foreach (var city in cities)
                {
                    // A player is never sent their own city.
                    if (city.AccountId == pSession.AccountId)
                        continue;
                    // So sánh sector bằng SectorId.
                    if (pSession.CurrentSectorId != city.SectorId)
                    {
                        pSession.NearbyCitiesSent.Remove(city.Id);
                        continue;
                    }

                    var cityPos = WorldPos.FromCell(
                        city.OriginCellX, city.OriginCellY, city.OriginCellZ,
                        city.OriginX, city.OriginY, city.OriginZ);

                    float distance = (float)pSession.WorldPosition.DistanceTo(cityPos);
                    // Leaving the forget radius clears the "already sent" mark, so the city gets
                    // sent again on the next approach.
                    if (distance > CityForgetRadiusMeters)
                    {
                        pSession.NearbyCitiesSent.Remove(city.Id);
                        continue;
                    }
                    // Cities between 5000 m and the forget radius stay marked but are not sent.
                    // This gap keeps a player hovering at the edge from getting repeated sends.
                    if (distance > 5000f)
                        continue;
                    // A city is sent only once per session while it stays marked. HashSet.Add
                    // returning false means it was already sent.
                    if (!pSession.NearbyCitiesSent.Add(city.Id))
                        continue;

                    var visitor = VelteDor.Server.Services.PlayerCityService.ToVisitorResponse(city);
                    var payload = PacketCodec.Encode(NetMsgId.NearbyCityState, visitor);
                    // Sends are awaited one at a time, so a slow send holds up the rest of the
                    // tick.
                    await _udpClient.SendAsync(payload, payload.Length, endpoint);
                }
            }
        }
    }
}
