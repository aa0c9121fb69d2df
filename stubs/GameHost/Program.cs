// GameHost's entry: `GameHost [--work DIR] [script]` reads commands (one a line) from the script file or stdin.
using System;
using System.IO;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string work = null, script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--work" && i + 1 < args.Length) work = args[++i];
                else if (script == null && !args[i].StartsWith("--")) script = args[i];
                else { System.Console.Error.WriteLine("usage: GameHost [--work DIR] [script]"); return 2; }
            }
            using TextReader input = script != null ? File.OpenText(script) : System.Console.In;
            using var host = Host.Start(work);
            System.Console.WriteLine("GameHost: work folder " + host.WorkDir);
            for (string line; (line = input.ReadLine()) != null;)
            {
                if (script != null && line.Trim().Length > 0) System.Console.WriteLine("> " + line.Trim());
                try { if (!host.Run(line)) break; }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { System.Console.WriteLine("Bad command: " + line + " (" + e.Message + ")"); }
            }
            return host.Errors.Count == 0 ? 0 : 1;
        }
    }
}
