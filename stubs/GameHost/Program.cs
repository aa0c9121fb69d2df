// GameHost's entry: `GameHost [--work DIR] [--listen PORT | --connect 127.0.0.1:PORT --name NAME [--id ID]] [script]` (port 0: a free one)
// reads commands (one a line) from the script file or stdin. Networked, frames run in real time between commands until `quit`.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace GameHost
{
    public static class Program
    {
        const string Usage = "usage: GameHost [--work DIR] [--listen PORT | --connect 127.0.0.1:PORT --name NAME [--id ID]] [script]";

        public static int Main(string[] args)
        {
            string work = null, script = null, name = null;
            int listen = -1, connect = 0;
            long id = 0;
            for (int i = 0; i < args.Length; i++)
            {
                bool more = i + 1 < args.Length;
                if (args[i] == "--work" && more) work = args[++i];
                else if (args[i] == "--listen" && more && int.TryParse(args[i + 1], out listen) && listen >= 0) i++;
                else if (args[i] == "--connect" && more && args[i + 1].StartsWith("127.0.0.1:") && int.TryParse(args[i + 1].Substring(10), out connect) && connect > 0) i++;
                else if (args[i] == "--name" && more) name = args[++i];
                else if (args[i] == "--id" && more && long.TryParse(args[i + 1], out id) && id > 0) i++;
                else if (script == null && !args[i].StartsWith("--")) script = args[i];
                else { System.Console.Error.WriteLine(Usage); return 2; }
            }
            if ((connect != 0) != (name != null) || (connect != 0 && listen >= 0)) { System.Console.Error.WriteLine(Usage); return 2; }
            TextReader input = script != null ? File.OpenText(script) : System.Console.In;
            using var file = script != null ? input : null;
            using var host = new Host();
            if (connect != 0)
            {
                host.ConnectPort = connect;
                host.PlayerName = name;
                host.PlayerId = id != 0 ? id : 1L + (uint)name.GetStableHashCode();
            }
            try { host.Load(work); }
            catch (Exception e) when (e is IOException || e is SocketException) { System.Console.Error.WriteLine("GameHost: " + e.Message); return 1; }
            System.Console.WriteLine("GameHost: work folder " + host.WorkDir);
            if (listen >= 0)
            {
                host.Listen(listen);
                System.Console.WriteLine("GameHost: listening on 127.0.0.1:" + host.ListenPort);
            }
            if (listen >= 0 || connect != 0) RunNetworked(host, input, script != null);
            else
                for (string line; (line = input.ReadLine()) != null;)
                    if (!Run(host, line, script != null)) break;
            return host.Errors.Count == 0 ? 0 : 1;
        }

        static bool Run(Host host, string line, bool echo)
        {
            if (echo && line.Trim().Length > 0) System.Console.WriteLine("> " + line.Trim());
            try { return host.Run(line); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is IndexOutOfRangeException) { System.Console.WriteLine("Bad command: " + line + " (" + e.Message + ")"); return true; }
        }

        /// <summary>Frames run at 30 a second so the other process keeps up; commands are read on another thread and run between frames.
        /// The end of the input does not stop a networked host; `quit` does.</summary>
        static void RunNetworked(Host host, TextReader input, bool echo)
        {
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                try { for (string line; (line = input.ReadLine()) != null;) lines.Add(line); }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            host.Paced = true;
            while (true)
            {
                if (lines.TryTake(out string line)) { if (!Run(host, line, echo)) return; }
                else host.Frame();
            }
        }
    }
}
