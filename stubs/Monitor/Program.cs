// Stand-in for the customer display Monitor.exe: it serves the named pipe that iboxConsole's MonitorPort
// writes to and shows each line it receives on standard error as "Monitor: <line>". It has no window,
// so it ends by itself when the process given as its argument (the program that started it) ends.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Monitor
{
    class Program
    {
        static void Main(string[] args)
        {
            var caller = Process.GetProcessById(int.Parse(args[0]));
            new Thread(() =>
            {
                caller.WaitForExit();
                Environment.Exit(0);
            }).Start();

            var server = newServer();
            while (true)
            {
                server.WaitForConnection();
                var next = newServer();
                using (var reader = new StreamReader(server))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Console.Error.WriteLine("Monitor: " + line);
                    }
                }
                server = next;
            }
        }

        private static NamedPipeServerStream newServer()
        {
            return new NamedPipeServerStream("iboxpipemonitor", PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
        }
    }
}
