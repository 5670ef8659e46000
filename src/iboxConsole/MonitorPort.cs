/*
 * Sends text lines to a separate monitor program over a local named pipe, starting that program
 * when no process with its name is running. Each send opens a new connection, writes one line and
 * closes it. Failures are only logged through the linked CommandLine, so callers never see an
 * exception.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Threading;

namespace iboxConsole
{
    public class MonitorPort
    {
        /// <summary>
        /// Name of the pipe the monitor program is expected to serve on the local machine.
        /// </summary>
        public static string PIPE_NAME = "iboxpipemonitor";
        private string fileName;

        private CommandLine commandLine;

        public MonitorPort(string fileName)
        {
            this.fileName = fileName;
        }

        public void setCommandLine(CommandLine commandLine)
        {
            this.commandLine = commandLine;
        }

        /// <summary>
        /// A true clear flag prefixes the line with clear::; the connection attempt waits up to
        /// 5000 ms.
        /// </summary>
        public void sendText(string line, bool clear)
        {
            try
            {
                tryOpenMonitor();

                NamedPipeClientStream client = new NamedPipeClientStream(PIPE_NAME);
                client.Connect(5000);

                StreamWriter writer = new StreamWriter(client);
                writer.WriteLine((clear ? "clear::" : "") + line);
                writer.Flush();
                client.Close();
            }
            catch (Exception e)
            {
                if (commandLine != null)
                {
                    commandLine.log("monitor_send", e.Message);
                }
            }
        }

        /// <summary>
        /// Picture requests travel as ordinary lines carrying a fixed token and no clear prefix.
        /// </summary>
        public void sendShowSuccess()
        {
            sendText("pictureSuccess::", false);
        }

        public void sendShowFail()
        {
            sendText("pictureFail::", false);
        }

        public void sendShowNothing()
        {
            sendText("pictureNothing::", false);
        }

        /// <summary>
        /// Waits 500 ms after a launch so the new process can open its pipe before the connect.
        /// </summary>
        public void tryOpenMonitor()
        {
            if (Process.GetProcessesByName(getProcessName()).Length == 0)
            {
                Process.Start(fileName);
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Asks the first matching process to close its main window and releases the handle;
        /// returns false when none is running.
        /// </summary>
        public bool closeMonitor()
        {
            Process[] monitors = Process.GetProcessesByName(getProcessName());
            if (monitors.Length > 0)
            {
                monitors[0].CloseMainWindow();
                monitors[0].Close();
                return true;
            } else
            {
                return false;
            }
        }

        /// <summary>
        /// For a path ending in Monitor.exe this yields Monitor, the form GetProcessesByName
        /// expects.
        /// </summary>
        private string getProcessName()
        {
            return Path.GetFileName(fileName).Split('.')[0];
        }
    }
}
