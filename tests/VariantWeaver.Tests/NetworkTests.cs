/*
 * Runs a two-process scenario: the test's Host listens, a child GameHost joins it as "Bob", and
 * the admin's bring request is accepted from Bob's own console. Client starts the child through
 * dotnet and gathers its stdout and stderr into one locked list. It writes commands to the child's
 * stdin. Until advances server frames while polling that list and the server's state. Listen must
 * run before the Client is built, because the Client reads ListenPort when it starts the child.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;
using Xunit;

namespace VariantWeaver.Tests
{
    // A second player in its own process: GameHost `--connect` joins this test's Host over 127.0.0.1.
    [Collection("host")]
    public class NetworkTests
    {
        [Fact]
        public void AdminBringsAClientPlayerWhoApprovesFromTheOtherGameHost()
        {
            using var server = GameHost.Host.Start(null, _ => { });
            server.Paced = true;
            // Port 0 is passed, and the port actually bound is read back from ListenPort for the
            // child's --connect argument.
            server.Listen(0);
            // A spot far from the origin that the final check compares Bob's reported position
            // against.
            server.LocalPlayer.transform.position = new Vector3(40f, 32f, -25f);
            using var client = new Client(server.ListenPort, "Bob", 2002);
            Person bob = null;
            // The assignment inside the condition captures Bob's record, so the identity assertion
            // can use it after the loop. The loop ends only once he is on the server and the
            // welcome line is on his console.
            Until(server, client, () => (bob = server.Plugin.Server.People().Find(p => p.name == "Bob")) != null && client.Has("Welcome to the server"));
            Assert.Equal("Steam_2002", bob.identity);

            // Sent as the local admin through the plugin's network layer, aimed at Bob's peer.
            server.Plugin.Net.Request(new Packet { op = "bringPlayer", peer = bob.peer });
            // screens makes Until send "screen" to the child repeatedly, so its printed UI, where
            // the prompt text shows, keeps updating.
            Until(server, client, () => client.Has("would like to bring you to their location."), screens: true);
            // SkipWhile leaves the header as element 0, so element 1 is the line naming the
            // requester.
            Assert.Equal("Host", client.Output.SkipWhile(l => l != "SUMMON REQUEST").ElementAt(1));
            client.Send("click Accept");
            // Bob's position reaches the server only as his own client reports it.
            Until(server, client, () => server.Plugin.Status == "Teleport: completed" &&
                Vector3.Distance(Plugin.Unity(server.Plugin.Server.People().Find(p => p.name == "Bob").position), server.LocalPlayer.transform.position) < 3f);
            Assert.True(client.Has("You accepted. Checking your travel requirements."));
            // A child line logged as an error or forwarded from stderr fails the test even when
            // the teleport itself worked.
            Assert.DoesNotContain(client.Output, l => l.StartsWith("[Error") || l.StartsWith("stderr"));
            Assert.Empty(server.Errors);
        }

        // The whole test stops by itself: every wait shares one 40 s budget.
        readonly Stopwatch clock = Stopwatch.StartNew();

        // Runs the server's frames until the condition holds (asking the client for its screen every 0.5 s if wanted).
        void Until(GameHost.Host server, Client client, Func<bool> done, bool screens = false)
        {
            double nextScreen = 0;
            while (!done())
            {
                // Checking Exited makes a crashed child fail at once, with its last 60 lines,
                // instead of waiting out the budget.
                if (clock.Elapsed.TotalSeconds > 40 || client.Exited)
                    Assert.Fail("timed out; server status: " + server.Plugin.Status + "\nclient:\n" + string.Join("\n", client.Output.TakeLast(60)));
                // nextScreen starts at 0, so the first pass asks at once; later requests are
                // spaced 0.5 s apart on the shared clock.
                if (screens && clock.Elapsed.TotalSeconds >= nextScreen) { client.Send("screen"); nextScreen = clock.Elapsed.TotalSeconds + 0.5; }
                // One server frame per pass, so the condition is re-checked after every frame.
                server.Frame();
            }
        }

        /// <summary>
        /// Wraps the child process. Output is read on background threads, so every read or write of
        /// the collected lines goes through the same lock.
        /// </summary>
        sealed class Client : IDisposable
        {
            readonly Process process;
            readonly List<string> output = new List<string>();
            public Client(int port, string name, long id)
            {
                // Reuses the running dotnet executable when the tests are hosted by it; otherwise
                // relies on "dotnet" being found on the PATH.
                string dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath : "dotnet";
                var start = new ProcessStartInfo(dotnet) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                // ArgumentList passes each value as its own argument, so no quoting is needed.
                foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "GameHost.dll"), "--connect", "127.0.0.1:" + port, "--name", name, "--id", id.ToString() })
                    start.ArgumentList.Add(arg);
                process = Process.Start(start);
                // A null Data marks the end of the stream and is dropped. stderr lines get the
                // prefix the test's error check looks for.
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add("stderr: " + e.Data); };
                // Handlers are attached before reading starts, so no early line is lost.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            /// <summary>
            /// Returns a copy, so callers can enumerate while the reader threads keep appending.
            /// </summary>
            public List<string> Output { get { lock (output) return output.ToList(); } }
            public bool Has(string text) => Output.Any(l => l.Contains(text));
            public bool Exited => process.HasExited;
            public void Send(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }
            public void Dispose()
            {
                // Asks the child to quit first; writing to an already closed stdin pipe throws
                // IOException, which is ignored.
                try { if (!process.HasExited) Send("quit"); } catch (IOException) { }
                // Five seconds' grace, then a kill, so a hung child does not outlive the test.
                if (!process.WaitForExit(5000)) process.Kill();
                process.Dispose();
            }
        }
    }
}
