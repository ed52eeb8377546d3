/*
 * Logging contract: three severity levels and params-array debug, error and info methods.
 */
namespace VersaPadSysTray
{
    enum LogType
    {
        INFO,
        DEBUG,
        ERROR
    }

    interface ILogger
    {
        void Debug(params object[] items);
        void Error(params object[] items);
        void Info(params object[] items);
    }
}
