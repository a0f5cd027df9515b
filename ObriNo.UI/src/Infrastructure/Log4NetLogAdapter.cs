/*
 * Adapts Caliburn.Micro's logging interface to log4net, so framework messages go to a log4net
 * logger named for the given type. That logger is only created the first time a message is
 * written, not when the adapter is constructed.
 */
using System;
using Caliburn.Micro;
using log4net;

namespace ObriNo.UI.Infrastructure
{
    public class Log4NetLogAdapter : Caliburn.Micro.ILog
    {
        private readonly Lazy<log4net.ILog> _logger;

        public Log4NetLogAdapter(Type type)
        {
            _logger = new Lazy<log4net.ILog>(() => log4net.LogManager.GetLogger(type));
        }

        public void Info(string format, params object[] args)
        {
            _logger.Value.InfoFormat(format, args);
        }

        public void Warn(string format, params object[] args)
        {
            _logger.Value.WarnFormat(format, args);
        }

        public void Error(Exception exception)
        {
            _logger.Value.Error(exception);
        }
    }
}
