/*
 * Names two kinds of log entry: error entries and request entries.
 */
namespace eKasaRestServer
{
    enum LogType
    {
        ErrorLog,
        RequestLog
    }
}
