/*
 * Checks LicenseManager's activation and trial logic by planting trial start records in the
 * registry key and lock file that LicenseManager reads, then reading what CheckAccess reports.
 * Record resets the profile before it writes, so each check sees only the records planted just
 * before it. Check asserts whether access is granted and that the copy never counts as paid.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace BrivoFen.Tests
{
    public class LicenseManagerTests
    {
        [Fact]
        public void ActivationRefusesABadKeyAndLeavesTheTrial()
        {
            TestProfile.Reset();
            // Every one of these keys must fail with the same message, and a failed activation
            // must not touch the trial, as the access check below shows.
            foreach (string key in new[] { "", "LT-20991231", "LT-20991231-000000000000" })
            {
                string msg;
                Assert.False(LicenseManager.ValidateAndSaveKey(key, out msg), key);
                Assert.Equal("Invalid License Key.", msg);
            }

            string status;
            bool isPaid;
            Assert.True(LicenseManager.CheckAccess(out status, out isPaid));
            Assert.Equal("7-Day Free Trial (7 days remaining)", status);
            Assert.False(isPaid);

            string id = LicenseManager.GetMachineId();
            // The machine id is three groups of four uppercase hex digits, and a second call
            // returns the same id.
            Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", id);
            Assert.Equal(id, LicenseManager.GetMachineId());
        }

        [Fact]
        public void TrialCountsFromTheEarliestStartRecordedForThisMachine()
        {
            string id = LicenseManager.GetMachineId();

            // Both records are 3 days old, so 7 - 3 = 4 days remain.
            Record(id, 3, 3);
            Assert.Equal("7-Day Free Trial (4 days remaining)", Check(true));

            // At 7 days old nothing remains, and CheckAccess refuses access.
            Record(id, 7, 7);
            Assert.Equal("7-Day Trial Expired! Please activate.", Check(false));

            // Records for another machine id are ignored even at 30 days old: the trial starts
            // afresh, and the registry is rewritten with today's date and this machine's id.
            Record("0000-0000-0000", 30, 30);
            Assert.Equal("7-Day Free Trial (7 days remaining)", Check(true));
            using (RegistryKey reg = Registry.CurrentUser.OpenSubKey(TestProfile.RegPath))
            {
                Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), reg.GetValue("FirstRun"));
                Assert.Equal(id, reg.GetValue("TrialMachine"));
            }

            // The older record wins whichever store holds it: 5 days old gives 7 - 5 = 2
            // remaining, here and with the stores swapped.
            Record(id, 5, 2);
            Assert.Equal("7-Day Free Trial (2 days remaining)", Check(true));
            Record(id, 2, 5);
            Assert.Equal("7-Day Free Trial (2 days remaining)", Check(true));
        }

        /// <summary>Leaves the trial records that an earlier run would: a start for that machine in the registry and one in the lock file.</summary>
        static void Record(string machine, int regDaysAgo, int fileDaysAgo)
        {
            TestProfile.Reset();
            using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(TestProfile.RegPath))
            {
                reg.SetValue("FirstRun", DateTime.Now.AddDays(-regDaysAgo).ToString("yyyyMMdd"));
                reg.SetValue("TrialMachine", machine);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(TestProfile.LockFilePath));
            // The lock file holds Base64 of the UTF-8 text "machine|yyyyMMdd".
            File.WriteAllText(TestProfile.LockFilePath, Convert.ToBase64String(Encoding.UTF8.GetBytes(machine + "|" + DateTime.Now.AddDays(-fileDaysAgo).ToString("yyyyMMdd"))));
        }

        static string Check(bool expectedAccess)
        {
            string status;
            bool isPaid;
            Assert.Equal(expectedAccess, LicenseManager.CheckAccess(out status, out isPaid));
            Assert.False(isPaid);
            return status;
        }
    }
}
