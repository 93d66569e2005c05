// Stand-in for the RobotStudio output window of ABBInternal.GUISupport: messages go to standard error.
using System;

namespace ABBInternal.GUISupport
{
    public enum LogMessageSeverity
    {
        Information,
        Warning,
        Error
    }

    public class LogMessage
    {
        public LogMessage(string text, LogMessageSeverity severity)
        {
            Text = text;
            Severity = severity;
        }

        public string Text { get; }
        public LogMessageSeverity Severity { get; }
    }

    public static class Logger
    {
        public static void AddMessage(LogMessage message)
        {
            Console.Error.WriteLine("{0}: {1}", message.Severity, message.Text);
        }
    }
}
