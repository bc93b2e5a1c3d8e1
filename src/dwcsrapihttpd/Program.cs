/*
 * Serves on localhost at the -port argument, or 8088, with -folder as its folder argument, logs
 * when -log is given, prints each status change, and stops once standard input yields a line.
 */
using System;
using CommandLine.Utility;

namespace dwcsrapihttpd
{
    static class Program
    {
        static void Main(string[] args)
        {
            Arguments arguments = new Arguments(args);
            string port = arguments["port"] ?? "8088";

            dwHttpServer server = new dwHttpServer("http://localhost:" + port + "/", arguments["folder"]);
            server.logEnabled = arguments["log"] != null;
            server.StatusChanged += (sender, e) =>
                Console.WriteLine(server.isRunning ? "Running on port " + port : "Stopped");

            server.Start();
            Console.ReadLine();
            server.Stop();
        }
    }
}
