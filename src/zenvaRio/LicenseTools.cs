using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data;
using System.Data.Odbc;
using System.Security.Cryptography;
using System.Security;
using System.Security.Principal;

namespace zenvaRio
{
    public static class License
    {
        /// <summary>
        /// Reads and decrypts the first line of every *.lic file directly in workingdir. Any error
        /// is logged and ends the scan, returning the entries read so far. An empty file also stops
        /// it, because ReadLine returns null.
        /// </summary>
        public static List<string> GetLicensedDevices(string workingdir)
        {
            List<string> licensedDevices = new List<string>();

            try
            {
                string[] files = Directory.GetFiles(workingdir, "*.lic", SearchOption.TopDirectoryOnly);
                foreach (string file in files)
                {
                    using (StreamReader sr = File.OpenText(file))
                    {
                        licensedDevices.Add(DecryptString(sr.ReadLine(), "LICENSE_PASSWORD_PLACEHOLDER"));
                        sr.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                Logging.LogError("GetLicensedDevices: Error " + exc);
            }
            
            Logging.LogDebug(string.Format("GetLicensedDevices: Loaded {0} licenses!", licensedDevices.Count));
            
            return licensedDevices;
        }

        /// <summary>
        /// Close flushes the final padded block into ms, so it must come before ToArray. Key must
        /// be 16, 24 or 32 bytes and IV 16.
        /// </summary>
        private static byte[] EncryptString(byte[] clearText, byte[] Key, byte[] IV)
        {
            byte[] encryptedData = null;

            using (MemoryStream ms = new MemoryStream())
            {
                Rijndael alg = Rijndael.Create();
                alg.Key = Key;
                alg.IV = IV;

                CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
                cs.Write(clearText, 0, clearText.Length);
                cs.Close();

                encryptedData = ms.ToArray();
            }
            return encryptedData;
        }

        /// <summary>
        /// Text becomes UTF-16, two bytes per character. So 5 characters give 10 bytes, padded to
        /// one 16-byte block, which is 24 Base64 characters.
        /// </summary>
        public static string EncryptString(string clearText, string Password)
        {
            // First we need to turn the input string into a byte array.
            byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(clearText);

            // Then, we need to turn the password into Key and IV
            // We are using salt to make it harder to guess our key
            // using a dictionary attack.
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c });

            // Now get the key/IV and do the encryption using the
            // function that accepts byte arrays.
            byte[] encryptedData = EncryptString(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16));

            // Now we need to turn the resulting byte array into a string.
            return Convert.ToBase64String(encryptedData);
        }

        private static byte[] DecryptString(byte[] cipherData, byte[] Key, byte[] IV)
        {
            byte[] decryptedData = null;

            using (MemoryStream ms = new MemoryStream())
            {
                Rijndael alg = Rijndael.Create();
                alg.Key = Key;
                alg.IV = IV;

                // On Close the padding is checked, so a wrong key or altered data can throw here.
                CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);
                cs.Write(cipherData, 0, cipherData.Length);
                cs.Close();

                decryptedData = ms.ToArray();
            }

            return decryptedData;
        }

        public static string DecryptString(string cipherText, string Password)
        {
            // First we need to turn the input string into a byte array.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);

            // Password and salt must match those in EncryptString, or the derived key differs.
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c });
            // Each GetBytes call continues the same stream. The key (32 bytes) must be taken
            // before the IV (16 bytes), as in EncryptString.
            byte[] decryptedData = DecryptString(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));

            // Must use the same UTF-16 encoding as EncryptString.
            return System.Text.Encoding.Unicode.GetString(decryptedData);
        }
    }
}
