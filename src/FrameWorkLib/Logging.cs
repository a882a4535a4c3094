/*
 * Provides loggers that write each message as one line on standard error: the level, then the
 * logger's name in brackets, then the text. For example, Warn("low stock") on a logger created as
 * "Pos" prints WARN [Pos] low stock. ConsoleLoggerFactory builds a new ConsoleLogger on every
 * Create call, holding only the name.
 */
using System;

namespace JalviNo.eShop.FrameWorkLib.Logging
{
    public interface ILoggerFactory
    {
        ILogger Create(string name);
    }

    public interface ILogger
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);
    }

    public class ConsoleLoggerFactory : ILoggerFactory
    {
        public ILogger Create(string name)
        {
            return new ConsoleLogger(name);
        }
    }

    /// <summary>
    /// 每条日志一行写到标准错误：级别、日志名、内容
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        private readonly string name;

        public ConsoleLogger(string name)
        {
            this.name = name;
        }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Warn(string message)
        {
            Write("WARN", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string message)
        {
            Console.Error.WriteLine("{0} [{1}] {2}", level, name, message);
        }
    }
}
