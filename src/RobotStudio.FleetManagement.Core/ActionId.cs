/*
 * Defines an attribute that carries a string id, which JobEngine uses to register action types by
 * name.
 */
using System;

namespace RobotStudio.FleetManagement.Core
{
    public class ActionIdAttribute : Attribute
    {
        public ActionIdAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
    }
}
