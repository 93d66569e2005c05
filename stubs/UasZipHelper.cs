// Stand-in for UasZipHelper of RobotStudio.API.Internal (reads an exported UAS configuration).
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace RobotStudio.API.Internal
{
    /// <summary>
    /// An exported UAS configuration: a password-protected zip holding NetworkAccessManager.xml
    /// and UasGroups.xml (entry names matched ignoring case).
    /// </summary>
    public static class UasZipHelper
    {
        private const string NetworkAccessManagerEntry = "NetworkAccessManager.xml";
        private const string UasGroupsEntry = "UasGroups.xml";

        /// <summary>False when the file is missing or no zip, the password is wrong or a part is absent.</summary>
        public static bool Load(string fileName, string password, out string networkAccessManagerXml, out string uasGroupsXml)
        {
            networkAccessManagerXml = null;
            uasGroupsXml = null;
            if (!File.Exists(fileName))
            {
                return false;
            }
            try
            {
                using (var zip = new ZipFile(fileName) { Password = password })
                {
                    var nam = ReadEntry(zip, NetworkAccessManagerEntry);
                    var groups = ReadEntry(zip, UasGroupsEntry);
                    if (nam == null || groups == null)
                    {
                        return false;
                    }
                    networkAccessManagerXml = nam;
                    uasGroupsXml = groups;
                    return true;
                }
            }
            catch (ZipException)
            {
                return false;
            }
        }

        private static string ReadEntry(ZipFile zip, string name)
        {
            var index = zip.FindEntry(name, true);
            if (index < 0)
            {
                return null;
            }
            using (var reader = new StreamReader(zip.GetInputStream(index)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
