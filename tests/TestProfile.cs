using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// Every test shares the one throwaway profile, and the trial records in it, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrivoFen.Tests
{
    /// <summary>
    /// The trial records that LicenseManager keeps, in the throwaway profile that the README's test
    /// command points HOME at.
    /// </summary>
    static class TestProfile
    {
        public static readonly string RegPath = (string)Private(typeof(LicenseManager), "RegPath", null);
        public static readonly string LockFilePath = (string)Private(typeof(LicenseManager), "LockFilePath", null);

        public static object Private(Type type, string name, object owner)
        {
            return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>Removes the trial records, as on a profile the program has never run on.</summary>
        public static void Reset()
        {
            string temp = Path.GetTempPath();
            if (!Environment.GetFolderPath(Environment.SpecialFolder.Personal).StartsWith(temp) || !LockFilePath.StartsWith(temp))
                throw new InvalidOperationException("Run the tests with the README's test command: they need a throwaway HOME.");
            Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
            if (File.Exists(LockFilePath)) File.Delete(LockFilePath);
        }
    }
}
