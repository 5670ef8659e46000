/*
 * Splits a console command string into commands and words, then dispatches each command to
 * CommandLine by name and argument count. parseToCommands cuts at semicolons outside double quotes
 * and keeps the quotes. splitToParts then cuts each command at spaces outside quotes and drops the
 * quotes. A wrong argument count prints an error and ends the process; an unknown or empty command
 * name is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace iboxConsole
{
    class Parser
    {
        /// <summary>
        /// A single quote toggles escaping and is removed, so a ';' between single quotes also
        /// stays in the word; e.g. Enable p17; SetCredentials "a;b" pw gives two commands, the
        /// second keeping its quotes and a leading space.
        /// </summary>
        public static String[] parseToCommands(string fullString)
        {
            List<string> result = new List<string>();
            string word = "";
            bool escape = false;
            bool quoted = false;
            foreach (var chr in fullString)
            {
                if (chr == '"')
                    quoted = !quoted;
                if (chr == ';' && !escape && !quoted)
                {
                    result.Add(word);
                    word = "";
                    continue;
                }
                if (chr == '\'')
                {
                    escape = !escape;
                }
                else
                {
                    word += chr;
                }
            }
            // The last piece is added even when empty, so a trailing ';' yields an empty final
            // command.
            result.Add(word);
            return result.ToArray() ;
        }

        public static void execute(string command, CommandLine commandLine)
        {
            // splitToParts always returns at least one element, so parts[0] exists even for an
            // empty command.
            var parts = splitToParts(command);
            var method = parts[0];
            // There is no default branch: a name that matches no case, including the empty string,
            // does nothing.
            switch(method)
            {
                case "Monitor":
                    if (parts.Count == 2)
                    {
                        commandLine.Monitor(parts[1]);
                    } else
                    {
                        commandLine.printValue("Monitor", "error", "Monitor requires 1 arg!");
                        commandLine.finalizeFail("Parser");
                    }
                    break;
                case "Enable":
                    if (parts.Count == 2)
                    {
                        commandLine.Enable(parts[1], null);
                    } else if (parts.Count == 3)
                    {
                        commandLine.Enable(parts[1], parts[2]);
                    } else
                    {
                        commandLine.printValue("Parser", "error", "Enable requires 1-2 args!");
                        commandLine.finalizeFail("Parser");
                    }
                    break;
                case "Disable":
                    if (parts.Count == 1)
                    {
                        commandLine.Disable();
                    } else
                    {
                        commandLine.printValue("Parser", "error", "Disable doesn't have args!");
                        commandLine.finalizeFail("Parser");
                    }
                    break;
                case "SetCredentials":
                    if (parts.Count == 3)
                    {
                        commandLine.SetCredentials(parts[1], parts[2]);
                    } else
                    {
                        commandLine.printValue("Parser", "error", "SetCredentials requires 2 args!");
                        commandLine.finalizeFail("Parser");
                    }
                    break;
                case "StartPayment":
                    if (parts.Count == 2)
                    {
                        commandLine.StartPayment(parts[1]);
                    }
                    else if (parts.Count == 3)
                    {
                        commandLine.StartPayment(parts[1], parts[2]);
                    }
                    else if (parts.Count == 4)
                    {
                        commandLine.StartPayment(parts[1], parts[2], parts[3]);
                    } else
                    {
                        commandLine.printValue("Parser", "error", "StartPayment requires 1-3 args!");
                        commandLine.finalizeFail("Parser");
                    }
                    break;
                case "StartReverse":
                    if (parts.Count == 3)
                    {
                        // A quoted single space arrives here as " " and is turned into an empty
                        // transaction ID.
                        if (parts[2] == " ")
                            parts[2] = "";
                        
                        commandLine.StartReverse(parts[1], parts[2], null);
                    }
                    else if (parts.Count == 4)
                    {
                        commandLine.StartReverse(parts[1], parts[2], parts[3]);
                    } else
                    {
                        commandLine.printValue("Parser", "error", "StartReverse requires 2-3 args!");
                        commandLine.finalizeFail("Parser");
                    }
                    break;
            }
        }

        /// <summary>
        /// Double quotes toggle a mode where spaces belong to the word, and the quotes themselves
        /// are dropped; runs of spaces add no empty words, e.g. SetCredentials "a b" pw gives
        /// SetCredentials, a b and pw.
        /// </summary>
        private static List<string> splitToParts(string command)
        {
            List<string> result = new List<string>();
            string word = "";
            bool escape = false;
            foreach(var chr in command)
            {
                if (chr == ' ' && !escape)
                {
                    if (word != "")
                    {
                        result.Add(word);
                        word = "";
                    }
                    continue;
                }
                if (chr == '"')
                {
                    escape = !escape;
                } else {
                    word += chr;
                }
            }
            // Input with no words still yields one empty string, keeping parts[0] valid for
            // execute.
            if (word != "" || result.Count == 0)
            {
                result.Add(word);
            }
            return result;
        }
    }
}
