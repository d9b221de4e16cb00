/*
 * Holds one Logger, created on first use of the class and shared by every caller.
 */
namespace Belsarel.VI.Core.Logging
{
    public static class LogManager
    {
        public static Logger Logger { get; } = new Logger();
    }
}
