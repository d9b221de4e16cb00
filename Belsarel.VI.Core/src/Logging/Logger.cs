using System;

namespace Belsarel.VI.Core.Logging
{
    public class Logger
    {
        /// <summary>
        /// Writes the message, and the exception when there is one (its message, or all of it with its stack trace), to standard error.
        /// </summary>
        public void Error(string message, Exception exception = null, bool includeStackTrace = true)
        {
            Console.Error.WriteLine(message);

            if (exception != null)
            {
                Console.Error.WriteLine(includeStackTrace ? exception.ToString() : exception.Message);
            }
        }
    }
}
