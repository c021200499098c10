/*
 * The example host: starts everything under ./run (or the folder given as the first argument),
 * then hands each line typed on standard input to the game's console and prints what the game
 * shows. Frames run about thirty times a second while it waits; `quit` ends it.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace ExampleHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            GameOutput.Line += (kind, text) => System.Console.WriteLine("[" + kind + "] " + text);
            Host.Start(args.Length > 0 ? args[0] : "run");
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string read;
                while ((read = System.Console.ReadLine()) != null) lines.Add(read);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            while (!lines.IsCompleted)
            {
                string line;
                if (!lines.TryTake(out line, 33)) { Host.Frame(); continue; }
                if (line.Trim() == "quit") break;
                Host.Line(line);
            }
            return 0;
        }
    }
}
