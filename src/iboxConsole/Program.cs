/*
 * Entry point that joins the arguments, runs every parsed command in order, then waits for a
 * payment or reader callback to end the process. The arguments are rejoined with single spaces, so
 * quotes meant for the parser must reach the program as literal characters.
 */
using System;
using System.Linq;
using Ibox.Pro.SDK.External;
using Ibox.Pro.SDK.External.Context;
using System.IO;

namespace iboxConsole
{
    class Program
    {
        /// <summary>
        /// Shared writer for every output line; it defaults to standard output.
        /// </summary>
        public static TextWriter Output = Console.Out;

        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                usage();
                return;
            }

            // Monitor.exe is expected next to the executable and is started only when text is
            // first sent.
            var monitorPort = new MonitorPort(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Monitor.exe"));
            var commandLine = new CommandLine(monitorPort);
            var command = String.Join(" ", args);
            var methods = Parser.parseToCommands(command);
            foreach (var method in methods)
            {
                Parser.execute(method, commandLine);
            }
            

            // Waits five minutes (300000 ms). A finalize call from any handler exits sooner;
            // otherwise the timeout line is printed and the process ends.
            System.Threading.Thread.Sleep(300000);
            commandLine.finalizeTimeout();
        }

        static void usage()
        {
            Output.WriteLine("Use as [method][params]... ; [method][params]...");
            Output.WriteLine("For example: Enable p17; SetCredentials login11 pass22 ; StartPayment 100.10 0 MyPayment");
            Output.WriteLine("For using sign ';' or space as parameter you can wrap it in double quotes: SetCredentials \\\"123;1 2\\\" passwd (do not forget to escape double quotes on Windows)");
            Output.WriteLine("\nAvailable methods:");
            Output.WriteLine("Monitor enable (1 arg) (enable as 1 or 0)");
            Output.WriteLine("Enable model [port] (1-2 args) (model as P17, port as COM1)");
            Output.WriteLine("Disable (0 args)");
            Output.WriteLine("SetCredentials login password (2 args)");
            Output.WriteLine("StartPayment amount [isSinglestepEMV [desctiption]] (1-3 args) (isSinglestepEMV as 1 or 0)");
            Output.WriteLine("StartReverse mode transactionID [amount] (2-3 args), transactionID can be a space inside escaped double quotes on Windows (mode as cancel, cancelCNP or return)");
        }
    }
}
