/*
 * Wraps the RDA_SPI process for one shield and turns its output lines into listener calls. The
 * process is started with the intercom type as argument, followed by the space-separated virtual
 * numbers when they are given. Each line is split on spaces and its first word picks the event.
 * Blank lines, lines starting with '#' and unrecognised words are dropped. Stop kills the process.
 */
using System;

using talratec.rdaa.stm;

namespace talratec.rdaa.spi
{
    public class SPIModule : process.ProcessWrapper
    {
        private IStmDriverListener stmDriverListener;

        public SPIModule (IStmDriverListener stmDriverListener, string intercomType, string virtualNumbers = null)
            : base ("RDA_SPI", (null == virtualNumbers) ? intercomType : string.Format ("{0} {1}", intercomType, virtualNumbers), ".")
        {
            this.stmDriverListener = stmDriverListener;
        }

        public override void Stop ()
        {
            Kill ();
        }

        public void Call (string line)
        {
            WriteLine (line);
        }

        protected override void OnErrorLine (string line)
        {
        }

        protected override void OnOutputLine (string line)
        {
            if (string.IsNullOrWhiteSpace (line))
            {
                return;
            }
            if (line.StartsWith ("#"))
            {
                return;
            }
            var tokens = line.Split (" ", StringSplitOptions.RemoveEmptyEntries);
            // Tokens are indexed directly, so "dial" lines need two tokens and "version" or
            // "config" lines need three. For example, "dial 105" calls OnDial("105") with the
            // default empty intercom index.
            switch (tokens [0])
            {
                case "version":
                    {
                        // Token order is version <major> <minor>.
                        stmDriverListener.OnSPIModuleVersion (tokens [1], tokens [2]);
                        break;
                    }
                case "config":
                    {
                        // Token order is config <version> <type>, matching the parameter order of
                        // OnConfigReportFromSPI.
                        stmDriverListener.OnConfigReportFromSPI (tokens [1], tokens [2]);
                        break;
                    }
                case "dial":
                    {
                        stmDriverListener.OnDial (tokens [1]);
                        break;
                    }
                case "drop":
                    {
                        stmDriverListener.OnDrop ();
                        break;
                    }
                case "pickup":
                    {
                        stmDriverListener.OnPickup ();
                        break;
                    }
                case "open":
                    {
                        stmDriverListener.OnOpen ();
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        protected override void OnExit ()
        {
            base.logger.Log ("SPImodule: exited");
        }
    }
}
