/*
 * Transient-fault detection strategy that classifies every exception it is given as transient.
 */
using System;
using Microsoft.Practices.TransientFaultHandling;

namespace RobotStudio.FleetManagement.Core.Irc5
{ 
    class Irc5ConnectionErrorDetectionStrategy : ITransientErrorDetectionStrategy
    {
        public bool IsTransient(Exception ex)
        {
            return true;
        }
    }


}
