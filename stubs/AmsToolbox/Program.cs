// Stand-in for the AMS Toolbox cabinet: answers the plug-in at HOSTPATH until Ctrl+C or the end
// of standard input.
using System;
using System.Linq;
using System.Threading;

namespace AmsToolbox
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: AmsToolbox HOSTPATH [MOTOR=COUNT ...]");
                return 2;
            }
            using (var toolbox = new Toolbox(args[0], args.Skip(1)))
            {
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                new Thread(() =>
                {
                    while (Console.In.ReadLine() != null)
                    {
                    }
                    stop.Set();
                }) { IsBackground = true }.Start();
                Console.WriteLine("AMS Toolbox stand-in answering at {0}; Ctrl+C stops it", args[0]);
                stop.Wait();
            }
            return 0;
        }
    }
}
