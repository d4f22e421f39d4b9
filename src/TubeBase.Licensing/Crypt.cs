using System.Security;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using NLog;

namespace Brilato.Licensing
{
    /// <summary>
    /// Encryption operations
    /// </summary>
    [SecurityCritical]
    [DebuggerNonUserCode, DebuggerStepThrough]
    public class Crypt
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Decrypt bytes from bytes
        /// </summary>
        /// <param name="aCipherData"></param>
        /// <returns></returns>
        [SecurityCritical]
        [DebuggerNonUserCode, DebuggerStepThrough, DebuggerHidden, DebuggerStepperBoundary]
        public static byte[] DecryptBytesFromBytes(byte[] aCipherData, string key)
        {
            // Key string padded to 16 ASCII bytes plus the fixed IV; this must mirror
            // EncryptBytesToBytes to round-trip.
            return DecryptBytesFromBytes(aCipherData, GetKey(key), GetVec());
        }

        /// <summary>
        /// Encrypt bytes to bytes
        /// </summary>
        /// <param name="aCipherData"></param>
        /// <returns></returns>
        [SecurityCritical]
        [DebuggerNonUserCode, DebuggerStepThrough, DebuggerHidden, DebuggerStepperBoundary]
        public static byte[] EncryptBytesToBytes(byte[] aCipherData, string key)
        {
            return EncryptBytesToBytes(aCipherData, GetKey(key), GetVec());
        }

        /// <summary>
        /// Decrypt cipher bytes returning plain text bytes
        /// </summary>
        /// <param name="aCipherData"></param>
        /// <param name="aKey"></param>
        /// <param name="aIV"></param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException"></exception>
        [SecurityCritical]
        [DebuggerNonUserCode, DebuggerStepThrough, DebuggerHidden, DebuggerStepperBoundary]
        static byte[] DecryptBytesFromBytes(byte[] aCipherData, byte[] aKey, byte[] aIV)
        {
            // Empty input is rejected the same way as null.
            if (aCipherData == null || aCipherData.Length == 0)
                throw new ArgumentNullException("cipherText");

            if (aKey == null || aKey.Length == 0)
                throw new ArgumentNullException("Key");

            byte[] onePassDecrypted;

            // Create an RijndaelManaged object with the specified key and IV.
            using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
            {
                rijndaelManaged.Key = aKey;
                rijndaelManaged.IV = aIV;
                // RijndaelManaged defaults to a 128-bit block and CBC mode. With PKCS7, a wrong
                // key normally fails padding removal and throws CryptographicException.
                rijndaelManaged.Padding = PaddingMode.PKCS7;

                ICryptoTransform decryptor = rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, rijndaelManaged.IV);

                // create the streams used for decryption
                using (var msDecrypt = new MemoryStream(aCipherData))
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        // create the read streams
                        using (var srDecrypt = new StreamReader(csDecrypt))
                        using (MemoryStream memOut = new MemoryStream())
                        {
                            // Copies from the CryptoStream directly, so binary content passes
                            // through unchanged.
                            csDecrypt.CopyTo(memOut);

                            // Return the decrypted bytes
                            onePassDecrypted = memOut.ToArray();
                        }
            }

            return onePassDecrypted;
        }

        /// <summary>
        /// Encrypt plain text bytes returning cypher text bytes
        /// </summary>
        /// <param name="aPlainData">Plain data to encrypt</param>
        /// <param name="aKey">Key to encrypt</param>
        /// <param name="aIV">Initialization vector</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">Argument missing</exception>
        [SecurityCritical]
        [DebuggerNonUserCode, DebuggerStepThrough, DebuggerHidden, DebuggerStepperBoundary]
        static byte[] EncryptBytesToBytes(byte[] aPlainData, byte[] aKey, byte[] aIV)
        {
            if (aPlainData == null || aPlainData.Length == 0)
                throw new ArgumentNullException("plainText");

            if (aKey == null || aKey.Length == 0)
                throw new ArgumentNullException("Key");

            // Declare the RijndaelManaged object
            // used to encrypt the data.
            using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
            {
                //Settings
                rijndaelManaged.Key = aKey;
                rijndaelManaged.IV = aIV;
                rijndaelManaged.Padding = PaddingMode.PKCS7;


                // Create a encryptor to perform the stream transform.
                ICryptoTransform encryptor = rijndaelManaged.CreateEncryptor(rijndaelManaged.Key, rijndaelManaged.IV);

                // Create the streams used for encryption.
                using (var msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // Write all data to the stream.
                        csEncrypt.Write(aPlainData, 0, aPlainData.Length);
                        csEncrypt.Flush();
                        // Closing writes the final padded block into msEncrypt. ToArray below
                        // still works after the MemoryStream is closed.
                        csEncrypt.Close();
                    }
                    msEncrypt.Flush();
                    return msEncrypt.ToArray();
                }
            }
        }

        // Length is 16 bytes.
        [SecurityCritical]
        [DebuggerNonUserCode, DebuggerStepThrough, DebuggerHidden, DebuggerStepperBoundary]
        static byte[] GetKey(string key)
        {
            // Left-pads with '0' to 16 chars, e.g. "ABC123" -> "0000000000ABC123", giving a
            // 128-bit key. Keys over 16 chars make Substring throw, a null key throws
            // NullReferenceException, and non-ASCII chars become '?'.
            string strKey = "0000000000000000".Substring(key.Length) + key;
            return Encoding.ASCII.GetBytes(strKey);
        }

        // Length is 16 bytes.
        [SecurityCritical]
        [DebuggerNonUserCode, DebuggerStepThrough, DebuggerHidden, DebuggerStepperBoundary]
        static byte[] GetVec()
        {
            // UTF-16 uses 2 bytes per char: 8 chars -> 16 bytes, the IV size for a 128-bit block.
            return Encoding.Unicode.GetBytes("TESTVECT");
        }
    }
}
