/*
 * Routes debug text to a settable logger, with calls compiled out outside DEBUG builds;
 * ConsoleLogger prints any non-null message, at every level, to the console.
 */
using System;
using System.Diagnostics;
using GameLogic.Interfaces;

namespace NetLib
{
    static class Logger
    {
        internal static ILogger logger;
        /// <summary>
        /// Conditional removes both the call and the evaluation of its argument in non-DEBUG
        /// builds; in DEBUG builds, logger must be set first.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Debug(object message) { logger.Debug(message); }
    }

    class ConsoleLogger : ILogger
    {
        public void Debug(object msg) {if (msg != null) Console.WriteLine(msg.ToString());}
        public void Warning(object msg) {if (msg != null) Console.WriteLine(msg.ToString());}
        public void Info(object msg) {if (msg != null) Console.WriteLine(msg.ToString());}
    }
}
