using System;
using System.IO;
using System.Text;
using Custom_Structures;
using Game;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomStructures.Tests
{
    /// <summary>A game started through the start's own boot code in a fresh folder, with its output captured.</summary>
    public sealed class TestGame : IDisposable
    {
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _previousOut = Console.Out;
        /// <summary>The plug-in's fixed web addresses go to a closed local port unless a test maps them elsewhere.</summary>
        private const string ClosedUrlMap = "https://releases.example/=http://127.0.0.1:9/;https://firestore.googleapis.com/=http://127.0.0.1:9/";
        private readonly string _previousUrlMap = Environment.GetEnvironmentVariable("UNITY_URL_MAP");

        public GameHost Host { get; }

        public TestGame()
        {
            string root = Path.Combine(Path.GetTempPath(), "cs-tests", Guid.NewGuid().ToString("N"));
            Host = new GameHost(root);
            Environment.SetEnvironmentVariable("UNITY_URL_MAP", ClosedUrlMap);
            Console.SetOut(_output);
        }

        public string Output => _output.ToString();

        /// <summary>Writes a file into the game's Structures folder (or a folder in it) before or after the start.</summary>
        public void AddStructureFile(string fileName, string text)
        {
            string path = Path.Combine(Host.StructuresFolder, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>Runs one input line and returns what it printed.</summary>
        public string Run(string line)
        {
            int from = _output.GetStringBuilder().Length;
            Host.Execute(line);
            return _output.GetStringBuilder().ToString(from, _output.GetStringBuilder().Length - from);
        }

        /// <summary>True when the world holds the rows' blocks centred on the position ('.' cells are not checked).</summary>
        public static bool HasShapeAt(Vector2 position, string[] rows)
        {
            var world = WorldGeneration.world;
            var center = world.WorldToBlockPos(position);
            int startX = center.x - rows[0].Length / 2, startY = center.y - rows.Length / 2;
            for (int row = 0; row < rows.Length; row++)
                for (int x = 0; x < rows[row].Length; x++)
                    if (rows[row][x] != '.' && world.GetBlock(new Vector2Int(startX + x, startY + rows.Length - 1 - row)) != WorldGenerationPatcher.GlobalBlockMap[rows[row][x]])
                        return false;
            return true;
        }

        public void Dispose()
        {
            Console.SetOut(_previousOut);
            Environment.SetEnvironmentVariable("UNITY_URL_MAP", _previousUrlMap);
            try { Directory.Delete(Host.Root, true); } catch (IOException) { }
        }
    }
}
