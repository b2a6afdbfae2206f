// Runs the example from the command line: the world file is the argument, the commands come one a
// line on standard input, and each command is echoed ("> command") with what it printed.
//   dotnet run --project example -- example/world.txt < example/commands.txt
using System;
using System.IO;

namespace Example {
    public static class Program {
        public static int Main(string[] args) {
            if (args.Length < 1) {
                Console.Error.WriteLine("usage: Example <world file>   (commands are read from standard input, one a line)");
                return 2;
            }

            string configFolder = Directory.CreateTempSubdirectory("craftsearch-example-").FullName;
            Console.WriteLine("config folder: " + configFolder);
            Console.Out.Flush();

            var host = new Host(configFolder);
            try {
                host.Load(args[0]);
            } catch (Exception error) when (error is IOException || error is InvalidDataException) {
                Console.Error.WriteLine("cannot load the world: " + error.Message);
                return 1;
            }

            string line;
            while ((line = Console.In.ReadLine()) != null) {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) {
                    Console.WriteLine(line);
                    continue;
                }

                Console.WriteLine("> " + trimmed);
                string output;
                try {
                    output = host.Run(line);
                } catch (Exception error) {
                    output = "error: " + error.Message;
                }
                if (!string.IsNullOrEmpty(output)) {
                    Console.WriteLine(output);
                }
                // The plug-ins log to standard error; flushing keeps the two in order on a terminal.
                Console.Out.Flush();
            }
            return 0;
        }
    }
}
