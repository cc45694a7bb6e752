/*
 * Decides whether the program may run, either through a stored licence key or through a seven-day
 * trial, and both paths rely on a short hash-based ID taken from the machine's hardware. A key is
 * made of a type code, an expiry string and six bytes of a SHA-256 hash over the machine ID, type,
 * expiry and salt, so it only validates on the machine whose request code it was made for.
 * CheckAccess first re-validates any key saved in the current user's registry. Failing that, it
 * reads the trial start from a registry value and a hidden file, keeps the earliest start recorded
 * for this machine, and writes it back to both.
 */
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BrivoFen
{
    public static class LicenseManager
    {
        /// <summary>
        /// Registry subkey under the current user that holds the LicenseKey, FirstRun and
        /// TrialMachine values.
        /// </summary>
        private const string RegPath = @"SOFTWARE\IxdaLio\ExcelToDbf";
        /// <summary>
        /// Second copy of the trial start, kept in the user's local application data folder, so it
        /// survives removal of the registry values and the other way round.
        /// </summary>
        private static readonly string LockFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"IxdaLio\x2d_sys.dat");
        private const string SecretSalt = "SECRET_SALT_PLACEHOLDER";
        private const int TrialDays = 7;

        /// <summary>
        /// Returns a request code shaped like "1A2B-3C4D-5E6F": the first six bytes of an MD5 hash
        /// give twelve hex digits, which are split into three groups of four.
        /// </summary>
        public static string GetMachineId()
        {
            string rawId = "";
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        rawId += (mo["SerialNumber"] ?? "").ToString().Trim();
                        break;
                    }
                }
            }
            catch { }

            // A board that reports no serial, or a generic filler value, falls back to the
            // processor ID. Because the processor ID is appended, a generic serial stays part of
            // the hash input.
            if (string.IsNullOrEmpty(rawId) || rawId.ToUpper().Contains("DEFAULT") || rawId.ToUpper().Contains("O.E.M"))
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                    {
                        foreach (ManagementObject mo in searcher.Get())
                        {
                            rawId += (mo["ProcessorId"] ?? "").ToString().Trim();
                            break;
                        }
                    }
                }
                catch { }
            }

            // Last resort so the hash input is never empty; in this case the ID changes if the
            // computer is renamed.
            if (string.IsNullOrEmpty(rawId)) rawId = Environment.MachineName;

            using (MD5 md5 = MD5.Create())
            {
                // The salt is appended before hashing, so the same hardware gives the same ID on
                // every run.
                byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(rawId + SecretSalt));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 6; i++) sb.Append(hashBytes[i].ToString("X2"));
                string hex = sb.ToString();
                return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4);
            }
        }

        /// <summary>
        /// expiryYyyyMmDd is hashed as given and not checked here. For example, typeCode "LT"
        /// yields "LT-", then the expiry text, then "-" and twelve uppercase hex digits.
        /// </summary>
        public static string GenerateKey(string machineId, string typeCode, string expiryYyyyMmDd)
        {
            string rawString = machineId + "|" + typeCode + "|" + expiryYyyyMmDd + "|SECRET_SALT_PLACEHOLDER";
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(rawString));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 6; i++) sb.Append(hashBytes[i].ToString("X2"));
                return typeCode + "-" + expiryYyyyMmDd + "-" + sb.ToString();
            }
        }

        public static bool ValidateAndSaveKey(string key, out string statusMsg)
        {
            statusMsg = "Invalid License Key.";
            try
            {
                // Splitting on dashes expects exactly a type, an expiry and a hash, so an expiry
                // that contains a dash is rejected. Trimming and upper-casing let a pasted key
                // with spaces or lowercase letters still match.
                string[] parts = key.Trim().ToUpper().Split('-');
                if (parts.Length != 3) return false;

                string typeCode = parts[0];
                string expiryCode = parts[1];
                string mId = GetMachineId();

                string expectedKey = GenerateKey(mId, typeCode, expiryCode);
                // Rebuilds the key from this machine's ID; a key made for another request code
                // gives a different hash and fails here.
                if (key.Trim().ToUpper() != expectedKey) return false;

                if (typeCode == "1Y")
                {
                    // A malformed date throws, and the catch below turns that into a false result
                    // with the default message.
                    DateTime expDate = DateTime.ParseExact(expiryCode, "yyyyMMdd", null);
                    // The key stays valid through its whole expiry day and fails from the next
                    // day.
                    if (DateTime.Now.Date > expDate.Date)
                    {
                        statusMsg = "This 1-Year License Key has expired on " + expDate.ToString("dd-MMM-yyyy") + ".";
                        return false;
                    }
                    SaveToReg("LicenseKey", key.Trim().ToUpper());
                    statusMsg = "Activated (1-Year License valid till " + expDate.ToString("dd-MMM-yyyy") + ")";
                    return true;
                }
                else if (typeCode == "LT")
                {
                    // The expiry part of a lifetime key is only hashed and never parsed, so any
                    // text there is accepted if the hash matches.
                    SaveToReg("LicenseKey", key.Trim().ToUpper());
                    statusMsg = "Activated (Lifetime Premium License)";
                    return true;
                }
            }
            catch { }
            // Also reached when a key's hash matches but its type code is neither 1Y nor LT.
            return false;
        }

        private static void SaveToReg(string name, string val)
        {
            // CreateSubKey opens the key, or creates it if it is missing.
            using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(RegPath))
            {
                if (reg != null) reg.SetValue(name, val);
            }
        }

        /// <summary>
        /// Writes the trial start date and the owning machine ID to both the registry and the lock
        /// file. Each store has its own try block, so a failure in one still lets the other be
        /// written.
        /// </summary>
        private static void SaveDualLock(string firstRunStr, string mId)
        {
            try { SaveToReg("FirstRun", firstRunStr); SaveToReg("TrialMachine", mId); }
            catch { }
            try
            {
                string folder = Path.GetDirectoryName(LockFilePath);
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                // Writing over a hidden or system file fails, so the attributes are reset first
                // and set again after the write.
                if (File.Exists(LockFilePath)) File.SetAttributes(LockFilePath, FileAttributes.Normal);
                // Stored as Base64 of "machineId|yyyyMMdd", which CheckAccess splits back in that
                // same order.
                string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(mId + "|" + firstRunStr));
                File.WriteAllText(LockFilePath, b64);
                File.SetAttributes(LockFilePath, FileAttributes.Hidden | FileAttributes.System);
            }
            catch { }
        }

        /// <summary>
        /// Returns true when the program may run. isPaid is true only when a stored key still
        /// validates, and statusText carries the message for the user.
        /// </summary>
        public static bool CheckAccess(out string statusText, out bool isPaid)
        {
            isPaid = false;
            string mId = GetMachineId();
            try
            {
                using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    if (reg != null)
                    {
                        object val = reg.GetValue("LicenseKey");
                        if (val != null)
                        {
                            // A stored 1Y key past its expiry fails here, so the check falls
                            // through to the trial logic, and the trial message replaces the one
                            // from validation.
                            if (ValidateAndSaveKey(val.ToString(), out statusText))
                            {
                                isPaid = true;
                                return true;
                            }
                        }
                    }
                }

                string r1 = null;
                string r2 = null;
                using (RegistryKey reg = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (reg != null)
                    {
                        r1 = reg.GetValue("FirstRun") as string;
                        r2 = reg.GetValue("TrialMachine") as string;
                    }
                }

                string f1 = null;
                string f2 = null;
                if (File.Exists(LockFilePath))
                {
                    try
                    {
                        string b64 = File.ReadAllText(LockFilePath).Trim();
                        string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                        string[] parts = decoded.Split('|');
                        if (parts.Length == 2)
                        {
                            f2 = parts[0];
                            f1 = parts[1];
                        }
                    }
                    catch { }
                }

                string earliestStr = null;
                // A stored date only counts if it was recorded for this machine ID, so a registry
                // value or file carried over from another computer is ignored.
                if (!string.IsNullOrEmpty(r1) && r2 == mId) earliestStr = r1;
                if (!string.IsNullOrEmpty(f1) && f2 == mId)
                {
                    // yyyyMMdd strings sort in the same order as the dates they encode, so the
                    // smaller string is the earlier start.
                    if (earliestStr == null || string.Compare(f1, earliestStr) < 0) earliestStr = f1;
                }

                // With no usable record, today becomes the trial start. Writing it back to both
                // stores below keeps them in step with the earliest date found.
                if (earliestStr == null) earliestStr = DateTime.Now.Date.ToString("yyyyMMdd");
                SaveDualLock(earliestStr, mId);

                DateTime start = DateTime.ParseExact(earliestStr, "yyyyMMdd", null);
                // Example: a start three days ago gives usedDays 3 and left 4. On the seventh day
                // after the start, left is 0 and the trial has ended.
                int usedDays = (int)(DateTime.Now.Date - start).TotalDays;
                int left = TrialDays - usedDays;

                if (left > 0)
                {
                    statusText = TrialDays + "-Day Free Trial (" + left + " days remaining)";
                    return true;
                }
                else
                {
                    statusText = TrialDays + "-Day Trial Expired! Please activate.";
                    return false;
                }
            }
            catch
            {
                // Any unexpected failure, including an unparsable stored date, is treated as an
                // expired trial.
                statusText = "Trial Expired! Please activate.";
                return false;
            }
        }
    }
}
