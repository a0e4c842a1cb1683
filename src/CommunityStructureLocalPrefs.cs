/*
 * Stores per-structure user settings in Unity PlayerPrefs: spawn multipliers, ratings, a RemoteID
 * to definition-name map and per-layer spawn count overrides. Every key is a fixed prefix plus the
 * trimmed, URI-escaped id or name, and every setter calls PlayerPrefs.Save at once. Multipliers
 * are read by RemoteID first with the definition name as fallback, and are written under both
 * keys. Layer overrides are stored as a comma-separated list where -1 means the structure file's
 * own count applies.
 */
using System;
using System.Text;
using UnityEngine;

namespace Custom_Structures
{
    internal static class CommunityStructureLocalPrefs
    {
        private const string MultiplierPrefix = "MoreStructures_Community_Multiplier_";
        private const string RatingPrefix = "MoreStructures_Community_Rating_";
        private const string RemoteNameMapPrefix = "MoreStructures_Community_RemoteName_";
        private const string LayerSpawnPrefix = "MoreStructures_LayerSpawns_";
        /// <summary>
        /// Upper bound for a layer override; reads clamp stored values to -1..99 and writes cap at
        /// 99.
        /// </summary>
        public const int MaxLayerSpawnCount = 99;

        /// <summary>
        /// A blank name or a missing key gives 1, and stored values are clamped to 0..5 when read.
        /// </summary>
        public static float GetStructureMultiplier(string structureDefinitionName)
        {
            if (string.IsNullOrWhiteSpace(structureDefinitionName))
                return 1f;

            return Mathf.Clamp(
                PlayerPrefs.GetFloat(MultiplierPrefix + EncodeKey(structureDefinitionName), 1f),
                0f,
                5f);
        }

        public static float GetStructureMultiplier(string remoteId, string structureDefinitionName)
        {
            // Multipliers are tracked per RemoteID. Fall back to the installed
            // definition name for structures imported before RemoteID existed.
            if (!string.IsNullOrWhiteSpace(remoteId))
            {
                // HasKey is checked because GetFloat's default of 1 would otherwise hide the value
                // stored under the definition name.
                string remoteKey = MultiplierPrefix + EncodeKey(remoteId);
                if (PlayerPrefs.HasKey(remoteKey))
                {
                    return Mathf.Clamp(PlayerPrefs.GetFloat(remoteKey, 1f), 0f, 5f);
                }
            }

            return GetStructureMultiplier(structureDefinitionName);
        }

        /// <summary>
        /// Writes only the name-keyed value; the RemoteID key is left as it is.
        /// </summary>
        public static void SetStructureMultiplier(string structureDefinitionName, float multiplier)
        {
            if (string.IsNullOrWhiteSpace(structureDefinitionName))
                return;

            PlayerPrefs.SetFloat(MultiplierPrefix + EncodeKey(structureDefinitionName), Mathf.Clamp(multiplier, 0f, 5f));
            PlayerPrefs.Save();
        }

        public static void SetStructureMultiplier(string remoteId, string structureDefinitionName, float multiplier)
        {
            // Clamped once so both keys get the same value, for example 7.5 is stored as 5 under
            // each.
            float clamped = Mathf.Clamp(multiplier, 0f, 5f);
            if (!string.IsNullOrWhiteSpace(remoteId))
            {
                PlayerPrefs.SetFloat(MultiplierPrefix + EncodeKey(remoteId), clamped);
            }

            // Keep the name-keyed copy too so pre-RemoteID installs stay
            // readable and older catalog rows can still inherit the value.
            if (!string.IsNullOrWhiteSpace(structureDefinitionName))
            {
                PlayerPrefs.SetFloat(MultiplierPrefix + EncodeKey(structureDefinitionName), clamped);
            }

            PlayerPrefs.Save();
        }

        /// <summary>
        /// Ratings range from 0 to 4, and a blank id or a missing key reads as 0.
        /// </summary>
        public static int GetRating(string remoteId)
        {
            if (string.IsNullOrWhiteSpace(remoteId))
                return 0;

            return Mathf.Clamp(PlayerPrefs.GetInt(RatingPrefix + EncodeKey(remoteId), 0), 0, 4);
        }

        public static void SetRating(string remoteId, int rating)
        {
            if (string.IsNullOrWhiteSpace(remoteId))
                return;

            PlayerPrefs.SetInt(RatingPrefix + EncodeKey(remoteId), Mathf.Clamp(rating, 0, 4));
            PlayerPrefs.Save();
        }

        public static void SetRemoteDefinitionName(string remoteId, string structureDefinitionName)
        {
            if (string.IsNullOrWhiteSpace(remoteId) || string.IsNullOrWhiteSpace(structureDefinitionName))
                return;

            // Redownloading a structure can change its embedded DefinitionName.
            // This lookup keeps RemoteID-based spawn overrides attached to the dex entry.
            PlayerPrefs.SetString(RemoteNameMapPrefix + EncodeKey(remoteId), structureDefinitionName.Trim());
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns an empty string when no name has been mapped for this id.
        /// </summary>
        public static string GetRemoteDefinitionName(string remoteId)
        {
            if (string.IsNullOrWhiteSpace(remoteId))
                return string.Empty;

            return PlayerPrefs.GetString(RemoteNameMapPrefix + EncodeKey(remoteId), string.Empty);
        }

        /// <summary>
        /// Returns null for a blank name or when nothing is stored. Otherwise each comma-separated
        /// part becomes one layer value, so "3,x,150" reads as [3, -1, 99]; the array length
        /// follows the stored list and need not equal StructureLoader.MaxLayerCount.
        /// </summary>
        public static int[] GetLayerSpawnOverrides(string structureDefinitionName)
        {
            if (string.IsNullOrWhiteSpace(structureDefinitionName))
                return null;

            string encoded = PlayerPrefs.GetString(LayerSpawnPrefix + EncodeKey(structureDefinitionName), string.Empty);
            if (string.IsNullOrEmpty(encoded))
                return null;

            string[] parts = encoded.Split(new[] { ',' });
            int[] values = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                int parsed;
                values[i] = int.TryParse(parts[i], out parsed) ? Mathf.Clamp(parsed, -1, MaxLayerSpawnCount) : -1;
            }

            return values;
        }

        /// <summary>
        /// True only when the layer index lies within the stored list and its value is not -1.
        /// </summary>
        public static bool HasLayerSpawnOverride(string structureDefinitionName, int layer)
        {
            int[] overrides = GetLayerSpawnOverrides(structureDefinitionName);
            return overrides != null && layer >= 0 && layer < overrides.Length && overrides[layer] >= 0;
        }

        /// <summary>
        /// An override of 0 or more wins, otherwise the file's count is used, and an out-of-range
        /// layer gives 0. With stored "-1,7" and file counts {4, 4}, layer 0 gives 4, layer 1 gives
        /// 7, and layer 5 gives 0.
        /// </summary>
        public static int GetBaseSpawnCount(string structureDefinitionName, int[] fileSpawnCounts, int layer)
        {
            int[] overrides = GetLayerSpawnOverrides(structureDefinitionName);
            if (overrides != null && layer >= 0 && layer < overrides.Length && overrides[layer] >= 0)
                return overrides[layer];

            return fileSpawnCounts != null && layer >= 0 && layer < fileSpawnCounts.Length ? fileSpawnCounts[layer] : 0;
        }

        /// <summary>
        /// Ignores a blank name and any layer outside 0..StructureLoader.MaxLayerCount-1. The
        /// stored list is rebuilt to exactly MaxLayerCount entries, padding missing layers with -1;
        /// a negative count clears that layer and counts above 99 are capped.
        /// </summary>
        public static void SetLayerSpawnOverride(string structureDefinitionName, int layer, int count)
        {
            if (string.IsNullOrWhiteSpace(structureDefinitionName) || layer < 0 || layer >= StructureLoader.MaxLayerCount)
                return;

            int[] current = GetLayerSpawnOverrides(structureDefinitionName);
            int[] values = new int[StructureLoader.MaxLayerCount];
            for (int i = 0; i < StructureLoader.MaxLayerCount; i++)
                values[i] = current != null && i < current.Length ? current[i] : -1;
            values[layer] = count < 0 ? -1 : Mathf.Min(count, MaxLayerSpawnCount);

            string key = LayerSpawnPrefix + EncodeKey(structureDefinitionName);
            // When every layer is -1 the key is deleted, so a later read returns null rather than
            // a list of -1s.
            if (Array.TrueForAll(values, value => value < 0))
                PlayerPrefs.DeleteKey(key);
            else
                PlayerPrefs.SetString(key, string.Join(",", Array.ConvertAll(values, value => value.ToString())));
            PlayerPrefs.Save();
        }

        public static void ClearLayerSpawnOverrides(string structureDefinitionName)
        {
            if (string.IsNullOrWhiteSpace(structureDefinitionName))
                return;

            PlayerPrefs.DeleteKey(LayerSpawnPrefix + EncodeKey(structureDefinitionName));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Trimming makes " Tower " and "Tower" share a key, and escaping keeps spaces and symbols
        /// in ids and names from leaking into the key text.
        /// </summary>
        private static string EncodeKey(string text)
        {
            return Uri.EscapeDataString((text ?? string.Empty).Trim());
        }
    }

    internal sealed class CommunityStructureMetadata
    {
        public string RemoteId;
        public string DisplayName;
        public string DefinitionName;
        public string Author;
        public DateTime? CreatedAtUtc;
        public int Width;
        public int Height;
        public int ObjectCount;
        public int ItemCount;
        public string ContentHash;
        /// <summary>
        /// Defaults to a count of 4 for each of five layers.
        /// </summary>
        public int[] SpawnCounts = new int[] { 4, 4, 4, 4, 4 };
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public string[] PreviewRows = Array.Empty<string>();
    }
}
