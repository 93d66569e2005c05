/*
 * Exception type for job failures, carrying only a message text.
 */
using System;

namespace RobotStudio.FleetManagement.Core.Irc5
{

    public class JobException : Exception
    {
        public JobException(string msg)
            : base(msg)
        {
        }
    }

}
