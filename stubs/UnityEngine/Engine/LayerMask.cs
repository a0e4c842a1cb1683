// Stand-in for Unity's LayerMask: layer names by index (Unity's built-in ones, plus the ones the game
// stand-in names with StandInSetLayerName), and masks built from them.
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];

        static LayerMask()
        {
            Names[0] = "Default";
            Names[1] = "TransparentFX";
            Names[2] = "Ignore Raycast";
            Names[4] = "Water";
            Names[5] = "UI";
        }

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        /// <summary>Names a layer, as the game's project settings do in Unity.</summary>
        public static void StandInSetLayerName(int layer, string layerName) => Names[layer] = layerName;
    }
}
