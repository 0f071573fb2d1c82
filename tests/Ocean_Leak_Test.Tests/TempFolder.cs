/*
 * Make creates a new folder under the system temp path with a GUID name, so each test gets files
 * no other test touches.
 */
using System;
using System.IO;

namespace Ocean_Leak_Test.Tests
{
    internal static class TempFolder
    {
        public static string Make()
        {
            string dir = Path.Combine(Path.GetTempPath(), "leaktest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
