// Stand-in for Unity's Resources: the game's assets by path, which the game stand-in registers with
// StandInRegister, and the finder over every loaded object.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly List<(string path, Object asset)> Assets = new();

        /// <summary>Puts an asset under a path ("folder/name", without extension), as Unity's Resources folders do.</summary>
        public static void StandInRegister(string path, Object asset) => Assets.Add((path, asset));

        public static T Load<T>(string path) where T : Object =>
            Assets.Where(a => string.Equals(a.path, path, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.asset).OfType<T>().FirstOrDefault(a => a != null);

        /// <summary>Every asset of type T at the path or in the folder below it; "" is every asset.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string folder = path.TrimEnd('/');
            return Assets.Where(a => folder.Length == 0
                    || string.Equals(a.path, folder, StringComparison.OrdinalIgnoreCase)
                    || a.path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.asset).OfType<T>().Where(a => a != null).ToArray();
        }

        /// <summary>Every object of type T, active or not, in the scene and among the registered assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            IEnumerable<Object> inAssets = Assets.Select(a => a.asset).Where(a => a != null)
                .SelectMany(a => a is GameObject go && !typeof(GameObject).IsAssignableFrom(typeof(T))
                    ? go.GetComponentsInChildren<T>(true).Cast<Object>()
                    : new[] { a });
            return Engine.LiveObjects(typeof(T), true).Concat(inAssets).OfType<T>().Distinct().ToArray();
        }
    }
}
