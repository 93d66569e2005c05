// Stand-in for UasZipHelper of RobotStudio.API.Internal (reads an exported UAS configuration).
using System;

namespace RobotStudio.API.Internal
{
    public static class UasZipHelper
    {
        public static bool Load(string fileName, string password, out string networkAccessManagerXml, out string uasGroupsXml)
        {
            throw new NotImplementedException();
        }
    }
}
