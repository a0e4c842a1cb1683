/*
 * Supplies the random numbers that structure generation draws, picking a source on each call in a
 * fixed order: the innermost override pushed by PushOverride, then the per-layer generator built
 * by InitializeForStructures, then the range and value methods of a separate seeding plugin,
 * reached through reflection when that plugin is loaded and reports a seeded run, and last
 * UnityEngine.Random. EnsureInitialized looks up the plugin's members once, on first use, and any
 * failure during the lookup leaves the plugin treated as absent. Overrides are disposable scopes,
 * so a using block restores the previous source. A seed stack kept beside the generator stack lets
 * TryGetOverrideSeed report the innermost seed.
 */
using System;
using UnityEngine;
using System.Reflection;
using HarmonyLib;

namespace Custom_Structures
{
    public static class SeededRandom
    {
        /// <summary>
        /// The innermost override is on top, and Range and Value peek here before any other source,
        /// so nested PushOverride scopes shadow outer ones until they are disposed.
        /// </summary>
        private static readonly System.Collections.Generic.Stack<System.Random> _rngOverrides = new System.Collections.Generic.Stack<System.Random>();
        /// <summary>
        /// Kept in step with _rngOverrides: each push and each scope disposal touches both stacks,
        /// so the top seed belongs to the top generator.
        /// </summary>
        private static readonly System.Collections.Generic.Stack<int> _rngOverrideSeeds = new System.Collections.Generic.Stack<int>();

        /// <summary>
        /// Disposing pops whatever is on top of each stack rather than a particular entry, so
        /// scopes must be disposed in reverse order of pushing, as nested using blocks do.
        /// </summary>
        private sealed class SeededRandomOverrideScope : System.IDisposable
        {
            private bool disposed;

            public void Dispose()
            {
                // A second Dispose does nothing, so each scope removes only one entry from each
                // stack.
                if (disposed) return;
                disposed = true;
                if (_rngOverrides.Count > 0) _rngOverrides.Pop();
                if (_rngOverrideSeeds.Count > 0) _rngOverrideSeeds.Pop();
            }
        }
        
        private static bool _initialized = false;
        private static bool _qolModPresent = false;
        private static Type _seedManagerType;
        private static FieldInfo _isSeededField;
        private static FieldInfo _currentSeedField;
        private static Type _seededRunPatcherType;
        private static MethodInfo _getSeededRangeInt;
        private static MethodInfo _getSeededRangeFloat;
        private static MethodInfo _getSeededValue;
        
        public static bool IsSeeded
        {
            get
            {
                EnsureInitialized();
                if (!_qolModPresent || _isSeededField == null) return false;
                // While a network session runs the run counts as unseeded, so the plugin's seeded
                // methods are not used.
                if (MoreStructuresMpCompat.IsNetworkRunning) return false;
                return (bool)_isSeededField.GetValue(null);
            }
        }
        
        public static int CurrentSeed
        {
            get
            {
                EnsureInitialized();
                if (!_qolModPresent || _currentSeedField == null) return 0;
                return (int)_currentSeedField.GetValue(null);
            }
        }
        
        private static void EnsureInitialized()
        {
            if (_initialized) return;
            // Set before the lookup so that a failure inside it is not retried on every later
            // call.
            _initialized = true;
            try
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.qol_unknown"))
                {
                    _seedManagerType = AccessTools.TypeByName("QoL_Unknown.SeedManager");
                    _seededRunPatcherType = AccessTools.TypeByName("QoL_Unknown.SeededRunPatcher");
                    if (_seedManagerType != null)
                    {
                        _isSeededField = AccessTools.Field(_seedManagerType, "IsSeeded");
                        _currentSeedField = AccessTools.Field(_seedManagerType, "CurrentSeed");
                    }
                    if (_seededRunPatcherType != null)
                    {
                        _getSeededRangeInt = AccessTools.Method(_seededRunPatcherType, "GetSeededRange", new Type[] { typeof(int), typeof(int) });
                        _getSeededRangeFloat = AccessTools.Method(_seededRunPatcherType, "GetSeededRange", new Type[] { typeof(float), typeof(float) });
                        _getSeededValue = AccessTools.Method(_seededRunPatcherType, "GetSeededValue");
                    }
                    // The plugin counts as present only when both the manager type and its
                    // IsSeeded field were found; the range and value methods may still be null and
                    // are checked at each use.
                    _qolModPresent = _seedManagerType != null && _isSeededField != null;
                }
            }
            catch { _qolModPresent = false; }
        }
        
        public static void InitializeForStructures()
        {
            EnsureInitialized();
            if (IsSeeded && WorldGeneration.world != null)
            {
                int traveled = WorldGeneration.world.totalTraveled;
                // Mixes the run seed with the distance travelled so each layer gets its own
                // stream; for example, seed 5 at totalTraveled 2 gives 5 + 530887152 + 99999 =
                // 530987156.
                _isolatedRng = new System.Random(CurrentSeed + (traveled * 265443576) + 99999);
            }
            else 
            {
                // With an unseeded run or no world, the generator is cleared and draws fall
                // through to the plugin or UnityEngine.Random.
                _isolatedRng = null;
            }
        }
        
        private static System.Random _isolatedRng;
        
        public static int Range(int min, int max)
        {
            EnsureInitialized();
            // System.Random.Next excludes max, so Range(0, 3) from an override or the layer
            // generator gives 0, 1 or 2.
            if (_rngOverrides.Count > 0) return _rngOverrides.Peek().Next(min, max);
            if (_isolatedRng != null) return _isolatedRng.Next(min, max);
            // If the reflected call throws, the exception is swallowed and the draw falls through
            // to UnityEngine.Random.
            if (_qolModPresent && IsSeeded && _getSeededRangeInt != null) { try { return (int)_getSeededRangeInt.Invoke(null, new object[] { min, max }); } catch { } }
            return UnityEngine.Random.Range(min, max);
        }
        
        public static float Range(float min, float max)
        {
            EnsureInitialized();
            // Scales NextDouble, which lies in [0, 1), onto the range; for example, min 2, max 6
            // and a draw of 0.25 give 2 + 0.25 × 4 = 3.
            if (_rngOverrides.Count > 0) return min + (float)_rngOverrides.Peek().NextDouble() * (max - min);
            if (_isolatedRng != null) return min + (float)_isolatedRng.NextDouble() * (max - min);
            if (_qolModPresent && IsSeeded && _getSeededRangeFloat != null) { try { return (float)_getSeededRangeFloat.Invoke(null, new object[] { min, max }); } catch { } }
            return UnityEngine.Random.Range(min, max);
        }
        
        public static float Value
        {
            get 
            { 
                EnsureInitialized(); 
                if (_rngOverrides.Count > 0) return (float)_rngOverrides.Peek().NextDouble();
                if (_isolatedRng != null) return (float)_isolatedRng.NextDouble();
                if (_qolModPresent && IsSeeded && _getSeededValue != null) { try { return (float)_getSeededValue.Invoke(null, null); } catch { } } 
                return UnityEngine.Random.value; 
            }
        }

        /// <summary>
        /// Each call pushes a fresh generator, so the same seed replays the same sequence. Dispose
        /// the returned scope to pop it.
        /// </summary>
        public static System.IDisposable PushOverride(int seed)
        {
            _rngOverrides.Push(new System.Random(seed));
            _rngOverrideSeeds.Push(seed);
            return new SeededRandomOverrideScope();
        }

        /// <summary>
        /// Reports false with seed 0 when no override is active.
        /// </summary>
        public static bool TryGetOverrideSeed(out int seed)
        {
            if (_rngOverrideSeeds.Count > 0)
            {
                seed = _rngOverrideSeeds.Peek();
                return true;
            }

            seed = 0;
            return false;
        }
    }
}
