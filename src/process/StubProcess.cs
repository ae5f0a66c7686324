/*
 * Implements IProcess without starting anything: each call only logs its own name to the given
 * logger, or to a new MainLogger from the parameterless constructor.
 */
using talratec.rdaa.log;

namespace talratec.rdaa.process
{
    public class StubProcess : IProcess
    {
        protected readonly ILogger logger;
        protected StubProcess() : this(new MainLogger())
        {

        }

        protected StubProcess(ILogger logger)
        {
            this.logger = logger;
        }


        /// <summary>
        /// Only Start is virtual, so a subclass can add behaviour there while every other call
        /// stays a log line.
        /// </summary>
        public virtual void Start()
        {
            logger.Log("StubProcess: Start()");
            
        }

        public void Write(string format, params object[] arguments)
        {
            logger.Log("StubProcess: Write()");
        }

        public void WriteLine(string format, params object[] arguments)
        {
            logger.Log("StubProcess: WriteLine()");
        }

        public void SendControlC()
        {
            logger.Log("StubProcess: SendControlC()");
        }

        public void Kill()
        {
            logger.Log("StubProcess: Kill()");
        }

        public void Stop()
        {
            logger.Log("StubProcess: Stop()");
        }
    }
}
