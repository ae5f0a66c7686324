namespace talratec.rdaa.process
{
    /// <summary>
    /// Интерфейс работы с процессом
    /// </summary>
    public interface IProcess
    {
        /// <summary>
        /// Запуск процесса 
        /// </summary>
        void Start();

        /// <summary>
        /// Запись в стандартный поток процесса
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arguments"></param>
        void Write(string format, params object[] arguments);

        /// <summary>
        /// Запись в стандартный поток процесса с переносом строки
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arguments"></param>
        void WriteLine(string format, params object[] arguments);

        /// <summary>
        /// Послать ctrl + C в процесс
        /// </summary>
        void SendControlC();

        /// <summary>
        /// Убить процесс
        /// </summary>
        void Kill();

        /// <summary>
        /// No documented contract. LEDIndicator implements Stop as Kill, so callers should not
        /// expect a graceful exit.
        /// </summary>
        void Stop();
    }
}
