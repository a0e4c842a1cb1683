// Stand-in for the game's SaveSystem: the save file (save.sv in the persistent-data folder, gzip-packed
// JSON) holding the run's layer, and whether the player chose to load a run.
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using UnityEngine;

public static class SaveSystem
{
    /// <summary>True when the run being started is a loaded one.</summary>
    public static bool loadedRun;

    public static string SavePath => Path.Combine(Application.persistentDataPath, "save.sv");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveGame()
    {
        WorldGeneration world = WorldGeneration.world;
        if (world == null)
        {
            return;
        }
        JsonObject root = new JsonObject
        {
            ["biomeDepth"] = world.biomeDepth,
            ["totalTraveled"] = world.totalTraveled,
            ["seed"] = world.seed,
            ["debugWorld"] = world.debugWorld
        };
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllBytes(SavePath, Zip(root.ToJsonString()));
    }

    /// <summary>Reads the saved run when a loaded run starts; false when there is nothing to load.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryLoadGame()
    {
        if (!loadedRun || !File.Exists(SavePath))
        {
            return false;
        }
        JsonNode root = JsonNode.Parse(Unzip(File.ReadAllBytes(SavePath)));
        if (root == null)
        {
            return false;
        }
        WorldGeneration.runDepth = (int)root["biomeDepth"];
        WorldGeneration.runTraveled = (int)root["totalTraveled"];
        WorldGeneration.runSeed = (int)root["seed"];
        WorldGeneration.runDebugWorld = (bool)root["debugWorld"];
        return true;
    }

    public static byte[] Zip(string text)
    {
        using MemoryStream output = new MemoryStream();
        using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            gzip.Write(bytes, 0, bytes.Length);
        }
        return output.ToArray();
    }

    public static string Unzip(byte[] bytes)
    {
        using GZipStream gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
        using StreamReader reader = new StreamReader(gzip, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
