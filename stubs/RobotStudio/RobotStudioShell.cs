// Stand-in for the parts of the RobotStudio host program (ABB.Robotics.RobotStudio) that the
// job side calls: the program's data directory, message pumping waits and the natural sorter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ABB.Robotics.RobotStudio
{
    public static class AppConfiguration
    {
        /// <summary>The folder of the running program.</summary>
        public static string DataDirectory => AppDomain.CurrentDomain.BaseDirectory;
    }
}

namespace ABB.Robotics.RobotStudio.Controllers
{
    public static class TaskPumpingExtensions
    {
        // There is no UI message loop to pump in the job runner process: a plain wait.
        public static void PumpingWait(this Task task) => task.Wait();

        public static T PumpingResult<T>(this Task<T> task) => task.Result;
    }
}

namespace ABB.Robotics.RobotStudio.UI
{
    public static class UIServices
    {
        /// <summary>Compares strings in natural order: "T_ROB2" before "T_ROB10".</summary>
        public static IComparer<string> NaturalOrderSorter { get; } = new NaturalOrderComparer();

        private class NaturalOrderComparer : IComparer<string>
        {
            private static readonly Regex Parts = new Regex(@"\d+|\D+");

            public int Compare(string x, string y)
            {
                if (x == null || y == null) return string.CompareOrdinal(x, y);
                var a = Parts.Matches(x);
                var b = Parts.Matches(y);
                for (int i = 0; i < a.Count && i < b.Count; i++)
                {
                    string pa = a[i].Value, pb = b[i].Value;
                    int c = char.IsDigit(pa[0]) && char.IsDigit(pb[0])
                        ? CompareNumbers(pa, pb)
                        : string.Compare(pa, pb, StringComparison.OrdinalIgnoreCase);
                    if (c != 0) return c;
                }
                return a.Count.CompareTo(b.Count);
            }

            private static int CompareNumbers(string a, string b)
            {
                a = a.TrimStart('0');
                b = b.TrimStart('0');
                return a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
            }
        }
    }
}
