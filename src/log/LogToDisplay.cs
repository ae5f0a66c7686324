/*
 * Prints green-labelled lines to the local console by starting bash and piping it echo commands
 * that append to /dev/tty0, with a blank line before and after each message. Caller text is
 * escaped so that it stays literal inside the double-quoted echo argument.
 */
using System.Diagnostics;

namespace talratec.rdaa.log
{
    public class LogToDisplay
    {
        public LogToDisplay()
        {
        }
        
        private void printToDisplay(string data) {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "bash",
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                }
            };

            process.Start();

            process.StandardInput.WriteLine("echo >> /dev/tty0");
            process.StandardInput.WriteLine("echo -e " + data + " >> /dev/tty0");
            process.StandardInput.WriteLine("echo >> /dev/tty0");
            process.Close();
        }

        private static string escapeForShell(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            // Backslash is replaced first so that the backslashes added for quote, dollar and
            // backtick are not doubled again; for example, a$b becomes a\$b.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
        }

        public void PrintShield(int address, string uid) {
            printToDisplay("\"\\033[1;32mShield " + address +": \\033[0m" + escapeForShell(uid) + "\"");
        }

        public void PrintRDAHead(string uid) {
            printToDisplay("\"\\033[1;32mRDA UID is: \\033[0m" + escapeForShell(uid) + "\"");
        }
    }
}
