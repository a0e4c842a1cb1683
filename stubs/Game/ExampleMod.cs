// Another mod's content, registered with CUCoreLib's registries as such a mod does when it loads: the
// custom tile "mossbrick" and the custom building "campstove", for structure files to use by id.
using CUCoreLib.Registries;
using UnityEngine;

namespace Game
{
    public static class ExampleMod
    {
        public const string TileId = "mossbrick";
        public const string BuildingId = "campstove";

        public static void Register()
        {
            TileRegistry.Register(TileId);
            var stove = GameObject.StandInAsset(BuildingId);
            stove.AddComponent<SpriteRenderer>();
            stove.AddComponent<BoxCollider2D>();
            stove.AddComponent<BuildingEntity>().id = BuildingId;
            BuildingEntityRegistry.Register(BuildingId, stove);
        }
    }
}
