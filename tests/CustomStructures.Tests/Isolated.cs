using System;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit.Sdk;

namespace CustomStructures.Tests
{
    /// <summary>
    /// Runs each test in a process of its own, as a new start of the game is: the game's, the stand-ins'
    /// and the plug-in's static state and Harmony's patches start anew. A test begins with
    /// <c>if (Isolated.Run()) return;</c>. A second game of a test (a multiplayer peer) runs in a process
    /// of its own too, driven through <see cref="StartRemote"/>.
    /// </summary>
    public static class Isolated
    {
        private const string ChildVariable = "CUSTOM_STRUCTURES_TEST_PROCESS";
        private static readonly TimeSpan Limit = TimeSpan.FromMinutes(5);

        private static bool InChild => Environment.GetEnvironmentVariable(ChildVariable) == "1";

        /// <summary>In the test runner: runs the calling test in a new process, fails with its error, and returns true.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Run([CallerMemberName] string test = "")
        {
            if (InChild) return false;
            var caller = new StackFrame(1).GetMethod().DeclaringType;
            using var process = Process.Start(ChildStart(caller.FullName, test));
            Task<string> output = process.StandardOutput.ReadToEndAsync(), errors = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(Limit))
            {
                process.Kill(true);
                throw new XunitException($"The test did not finish within {Limit.TotalMinutes} minutes.\n{output.Result}");
            }
            if (process.ExitCode != 0) throw new XunitException(errors.Result + "\nOutput:\n" + output.Result);
            return true;
        }

        /// <summary>Starts an object of the type in a new process; its public methods and properties are called through the returned object.</summary>
        public static dynamic StartRemote(Type type) => new RemoteObject(Process.Start(ChildStart(type.FullName, "*")));

        private static ProcessStartInfo ChildStart(string type, string member)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = member == "*" };
            foreach (var argument in new[] { "exec", typeof(Isolated).Assembly.Location, type, member }) start.ArgumentList.Add(argument);
            start.Environment[ChildVariable] = "1";
            return start;
        }

        /// <summary>The test process's entry point: runs one test, or serves one remote object over standard input and output.</summary>
        public static int Main(string[] args)
        {
            var type = typeof(Isolated).Assembly.GetType(args[0], true);
            if (args[1] == "*")
            {
                // Standard output carries the replies alone.
                Console.SetOut(TextWriter.Null);
                return Serve(Activator.CreateInstance(type));
            }
            try
            {
                type.GetMethod(args[1]).Invoke(Activator.CreateInstance(type), null);
                return 0;
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
                return 1;
            }
        }

        private static int Serve(object target)
        {
            var replies = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var call = JsonSerializer.Deserialize<JsonElement[]>(line);
                string name = call[0].GetString();
                try
                {
                    object result;
                    var property = target.GetType().GetProperty(name);
                    if (property != null) result = property.GetValue(target);
                    else
                    {
                        var method = target.GetType().GetMethods().First(m => m.Name == name && m.GetParameters().Length == call.Length - 1);
                        var arguments = method.GetParameters().Select((p, i) => call[i + 1].Deserialize(p.ParameterType)).ToArray();
                        result = method.Invoke(target, arguments);
                    }
                    replies.WriteLine(JsonSerializer.Serialize(new object[] { true, result }));
                }
                catch (Exception e)
                {
                    replies.WriteLine(JsonSerializer.Serialize(new object[] { false, (e.InnerException ?? e).ToString() }));
                }
                if (name == nameof(IDisposable.Dispose)) break;
            }
            return 0;
        }

        private sealed class RemoteObject : DynamicObject
        {
            private readonly Process _process;

            public RemoteObject(Process process)
            {
                _process = process;
                _ = process.StandardError.ReadToEndAsync();
            }

            private object Call(string name, object[] args)
            {
                _process.StandardInput.WriteLine(JsonSerializer.Serialize(new object[] { name }.Concat(args)));
                var reply = JsonSerializer.Deserialize<JsonElement[]>(_process.StandardOutput.ReadLine() ?? "[false,\"The remote game ended.\"]");
                if (!reply[0].GetBoolean()) throw new XunitException("In the remote game: " + reply[1].GetString());
                if (name == nameof(IDisposable.Dispose)) _process.WaitForExit(Limit);
                return reply[1].ValueKind switch
                {
                    JsonValueKind.String => reply[1].GetString(),
                    JsonValueKind.Number => reply[1].GetInt32(),
                    JsonValueKind.True or JsonValueKind.False => reply[1].GetBoolean(),
                    _ => null
                };
            }

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = Call(binder.Name, Array.Empty<object>());
                return true;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = Call(binder.Name, args);
                return true;
            }
        }
    }
}
