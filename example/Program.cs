// The host console program's entry point: runs the commands of the file named as its argument, else of
// standard input, through a Host.
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host host = new Host(Console.Out);
            if (args.Length == 0)
            {
                host.Run(Console.In);
                return 0;
            }

            if (!File.Exists(args[0]))
            {
                Console.Error.WriteLine("error: no such file: " + args[0]);
                return 1;
            }

            using (StreamReader reader = new StreamReader(args[0]))
            {
                host.Run(reader);
            }

            return 0;
        }
    }
}
