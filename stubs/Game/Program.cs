// The start: `dotnet run --project stubs/Game -- [--root DIR] [--qol] [--krokmp] [--no-cucorelib] [--host PORT | --join PORT]`.
// It boots the stand-in game with the plug-in, then paces frames in real time and reads standard input
// line by line (see `help`).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace Game
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = "game";
            bool qol = false, krokMp = false, cuCoreLib = true;
            int hostPort = -1, joinPort = -1;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--root" when i + 1 < args.Length: root = args[++i]; break;
                    case "--qol": qol = true; break;
                    case "--krokmp": krokMp = true; break;
                    case "--no-cucorelib": cuCoreLib = false; break;
                    case "--host" when i + 1 < args.Length: hostPort = int.Parse(args[++i]); krokMp = true; break;
                    case "--join" when i + 1 < args.Length: joinPort = int.Parse(args[++i]); krokMp = true; break;
                    default:
                        Console.Error.WriteLine("Usage: Game [--root DIR] [--qol] [--krokmp] [--no-cucorelib] [--host PORT | --join PORT]");
                        return 2;
                }
            }

            var host = new GameHost(root);
            host.Start(cuCoreLib, qol, krokMp);
            if (hostPort >= 0) Session.Host(hostPort);
            else if (joinPort >= 0) Session.Join(joinPort);

            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            var clock = Stopwatch.StartNew();
            long frame = 0;
            while (!host.Quit)
            {
                while (lines.TryTake(out var line)) host.Execute(line);
                if (lines.IsCompleted) break;
                host.Step();
                frame++;
                var ahead = TimeSpan.FromSeconds(frame * UnityEngine.StandIn.Engine.FrameStep) - clock.Elapsed;
                if (ahead > TimeSpan.Zero) Thread.Sleep(ahead);
            }
            return 0;
        }
    }
}
