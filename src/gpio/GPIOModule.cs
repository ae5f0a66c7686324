/*
 * Wraps an external process started as RDA_GPIO: Call writes a command line to its input, and each
 * output line is parsed. A line beginning with the version token has its next two fields passed to
 * the listener given at construction. Blank lines, lines starting with #, other output and error
 * output are dropped.
 */
using System;
using talratec.rdaa.stm;
using talratec.rdaa.process;

namespace talratec.rdaa.gpio {

    public class GPIOModule : ProcessWrapper {

        private IStmDriverListener stmDriverListener;

        public GPIOModule(IStmDriverListener stmDriverListener, String intercomType) : base("RDA_GPIO", intercomType, ".") {
            this.stmDriverListener = stmDriverListener;
        }

        /// <summary>
        /// Stop kills the process without first writing any shutdown command to it.
        /// </summary>
        public override void Stop() {
            Kill();
        }

        public void Call(String line) {
            WriteLine(line);
        }

        protected override void OnErrorLine(String line) {
        }

        protected override void OnOutputLine(String line) {
            String[] tokens;
            if (String.IsNullOrWhiteSpace(line))
                return;
            if (line.StartsWith("#"))
                return;
            tokens = line.Split(" ", StringSplitOptions.RemoveEmptyEntries);
            // Any other output is ignored. Token order is version <major> <minor>; a shorter
            // "version" line would make tokens[2] throw.
            if (tokens[0] == "version")
                stmDriverListener.OnGPIOModuleVersion(tokens[1], tokens[2]);
        }

        protected override void OnExit() {
            logger.Log("GPIOModule: exited");
        }
    }

}
