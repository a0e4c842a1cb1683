using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;

namespace CustomStructures.Tests
{
    /// <summary>
    /// Runs a test in a load context of its own, with fresh copies of the game, the stand-ins and the
    /// plug-in, as a new process of the game would have: their static state starts anew for each test.
    /// A test begins with <c>if (Isolated.Run()) return;</c>.
    /// </summary>
    public static class Isolated
    {
        private static readonly string[] FreshAssemblies =
        {
            "CustomStructures", "CustomStructures.Tests", "Game", "Assembly-CSharp", "BepInEx", "CUCoreLib", "KrokMp", "QoL_Unknown"
        };

        private static bool InGame => AssemblyLoadContext.GetLoadContext(typeof(Isolated).Assembly) != AssemblyLoadContext.Default;

        /// <summary>Outside a game context: runs the calling test inside a new one and returns true.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Run([CallerMemberName] string test = "")
        {
            if (InGame) return false;
            var caller = new StackFrame(1).GetMethod().DeclaringType;
            var context = new GameLoadContext(Path.GetDirectoryName(typeof(Isolated).Assembly.Location));
            var copy = context.LoadFromAssemblyName(typeof(Isolated).Assembly.GetName()).GetType(caller.FullName, true);
            // A type looked up by its name alone (Harmony's TypeByName) is this game's copy, not an earlier test's.
            ResolveEventHandler resolve = (_, e) => context.Assemblies.FirstOrDefault(a => a.GetType(e.Name, false) != null);
            AppDomain.CurrentDomain.TypeResolve += resolve;
            try
            {
                copy.GetMethod(test).Invoke(Activator.CreateInstance(copy), null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            finally
            {
                AppDomain.CurrentDomain.TypeResolve -= resolve;
            }
            return true;
        }

        internal sealed class GameLoadContext : AssemblyLoadContext
        {
            private readonly string _folder;

            public GameLoadContext(string folder) : base("game") => _folder = folder;

            protected override Assembly Load(AssemblyName name)
            {
                bool fresh = Array.IndexOf(FreshAssemblies, name.Name) >= 0 || name.Name.StartsWith("Unity", StringComparison.Ordinal);
                string path = Path.Combine(_folder, name.Name + ".dll");
                return fresh && File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }
    }
}
