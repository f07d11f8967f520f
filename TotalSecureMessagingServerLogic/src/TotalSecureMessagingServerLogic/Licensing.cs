/*
 * Stores license keys in the registry and checks them. A key has the form 00-N-C, where N packs a
 * user count and a day offset, and C must equal a hex digest derived from encrypting N with a
 * fixed key. IsLicensed(out, out) tries the machine-wide value, then the per-user one, and
 * otherwise reports a three-user trial. GenerateKey2 builds keys with the same digest that
 * IsLicensed(string, out) recomputes, so both must change together.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TotalSecureMessagingServerLogic
{
    /// <summary>
    /// Key generation and validation for Server. Keys have the form 00-#-CheckKey, where # holds the
    /// number of users and the expiry, and CheckKey is derived from an encryption of #.
    /// </summary>
    public class Licensing
    {
        const string baseKey = "00";

        /// <summary>
        /// Set the license
        /// </summary>
        /// <param name="key">license key</param>
        public static void SetLicense(string key)
        {
            try {
                // Writing to the machine hive can fail for a non-elevated process, so that failure
                // is swallowed. The per-user write is not guarded.
                Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\ZenmeZaTeamMessenger").SetValue("LicenseKey", key);
            }
            catch 
            {}
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\ZenmeZaTeamMessenger").SetValue("LicenseKey", key);
        }

        public static bool IsLicensed(out int numUsers, out string license)
        {
            string inMach = null;
            string inUser = null;
            try {
                // OpenSubKey returns null when the key is absent, and the exception from calling
                // GetValue on null is caught, leaving the value null.
                inMach = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\ZenmeZaTeamMessenger").GetValue("LicenseKey") as string;
            }
            catch 
            { }
            try {
                inUser = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\ZenmeZaTeamMessenger").GetValue("LicenseKey") as string;
            }
            catch 
            {}
            
            // The machine-wide key takes precedence; the per-user key is used only when that one
            // is absent or invalid.
            if (inMach != null && IsLicensed(inMach, out numUsers))
            {
                license = inMach;
                return true;
            }
            if (inUser != null && IsLicensed(inUser, out numUsers))
            {
                license = inUser;
                return true;
            }
            numUsers = 3;
            license = "TRIAL";
            return false; // unlicensed by default
        }

        public static bool IsLicensed(string key1, out int numUsers)
        {
            numUsers = 3; // until the key is verified

            if (!key1.ToLower().StartsWith(baseKey.ToLower() + "-"))
            {
                return false;
            }
            // Drops the three-character "00-" prefix.
            key1 = key1.Substring(3);

            // Get the users and expiry date out
            int idx = key1.IndexOf("-");
            string usersEtc = "";
            if (idx >= 0)
            {
                usersEtc = key1.Substring(0, idx);
                key1 = key1.Substring(idx + 1);
            }
            else
            {
                return false;
            }
            Int32 users;
            DateTime expiry = new DateTime(2008, 1, 1, 0, 0, 0, 0);
            // N is split into users = N / 1000 and days = 10 * (N % 1000) after the base date. For
            // example, N = 25012 gives 25 users and an expiry 120 days after the base date.
            if (Int32.TryParse(usersEtc, out users))
            {
                numUsers = users / 1000;
                Int32 days = 10 * (users % 1000);
                expiry = expiry.AddDays(days);
            }
            else
            {
                return false;
            }

            // An expired key resets the user count to the trial value of 3.
            if (DateTime.Now > expiry)
            {
                numUsers = 3;
                return false;
            }


            string keyInput = key1;

            if (keyInput != null)
            {
                // Takes the encrypted bytes in pairs, sums each pair and keeps the sum modulo 16
                // as one uppercase hex digit. For example, bytes 200 and 100 sum to 300, and 300 %
                // 16 = 12 gives 'C'.
                byte[] byteArray = EncryptString(usersEtc, baseKey);
                string subKeys = "";
                for (int i = 0; i < byteArray.Length; i += 2)
                {
                    int keyValue = (byteArray[i] + byteArray[i + 1]);
                    idx = (keyValue % 16);

                    if (idx < 10) { subKeys += (char)('0' + idx); }
                    else { subKeys += (char)('A' + (idx - 10)); }
                }
                // The comparison is case-sensitive, so the check part must use uppercase letters.
                if (subKeys == keyInput) return true;
            }
            numUsers = 3;
            return false;
        }

        /// <summary>
        /// Encrypts the UTF-16 bytes of str with Rijndael in its default mode and padding, using
        /// scope copied into a 32-byte key and a fixed IV. Equal inputs therefore always give equal
        /// output. The output is a whole number of 16-byte blocks, so its length is always even, as
        /// the pairwise digest requires.
        /// </summary>
        public static byte[] EncryptString(string str, string scope)
        {
            // Create an array of bytes to encrypt.
            MemoryStream ms = new MemoryStream();

            // Create a SymmetricAlgorithm object.
            SymmetricAlgorithm Alg = new RijndaelManaged();

            // Create the key.
            byte[] keyBytes = Encoding.Default.GetBytes(scope);
            byte[] key = new byte[32];
            Array.Copy(keyBytes, key, Math.Min(keyBytes.Length, key.Length));
            Alg.Key = key;

            // Create the IV.
            byte[] iv = new byte[16];
            Alg.IV = iv;

            // Create the encryptor object.
            ICryptoTransform Encryptor = Alg.CreateEncryptor();

            // Create the encrypting stream.
            CryptoStream CryptStream 
                = new CryptoStream(ms, Encryptor, CryptoStreamMode.Write);

            // Write the encrypted byte array to the memory stream.
            byte[] inb = Encoding.Unicode.GetBytes(str);
            CryptStream.Write(inb, 0, inb.Length);
            CryptStream.FlushFinalBlock();
            CryptStream.Close();

            // Get the encrypted byte array.
            byte[] encryptedString = ms.ToArray();

            return encryptedString;
        }
    
        public static string GenerateKey2(int numUsers, DateTime expiry)
        {
            TimeSpan expText = expiry.Subtract(new DateTime(2008, 1, 1));
            // Packs numUsers * 1000 plus the day count since the base date, capped at 999. For
            // example, 5 users and 30 days give "5030".
            string usersAndDate = ((numUsers*1000)+Math.Min(expText.Days,999)).ToString();
            string lic = baseKey + "-" + usersAndDate+"-";
            byte[] byteArray = EncryptString(usersAndDate, baseKey);
            string subKeys = "";
            for (int i = 0; i < byteArray.Length; i += 2)
            {
                int keyValue = (byteArray[i] + byteArray[i + 1]);
                int idx = (keyValue % 16);

                if (idx < 10)
                { subKeys += (char)('0' + idx); }
                else
                { subKeys += (char)('A' + (idx - 10)); }
            }
            lic += subKeys;
            int numUser;
            IsLicensed(lic, out numUser);
            return lic;
        }
    }
}
