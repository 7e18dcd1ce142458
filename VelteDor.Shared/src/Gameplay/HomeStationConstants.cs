/*
 * Fixed strings for home-station setup: a default provider ID, a small JSON object with
 * serverSpawn set to true, a label and two slash-separated resource folder paths.
 */
namespace VelteDor.Shared.Gameplay
{
    public static class HomeStationConstants
    {
        public const string DefaultServiceProviderId = "SP0000001";
        public const string ServerSpawnPayload = "{\"serverSpawn\":true}";
        public const string ServerSpawnLabel = "Server Spawn";
        public const string StationDesignsResourcesFolder = "Prefabs/StructureSpawner/Stations";
        public const string StationPortraitsResourcesFolder = "StationPortraits";
    }
}
