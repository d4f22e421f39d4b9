/*
 * Encrypts and decrypts byte arrays with Rijndael in its default CBC mode with PKCS7 padding. The
 * key is derived from a string and the initialization vector is fixed. The public overloads turn
 * the key string into key bytes with GetKey and get the IV from GetVec. They then call the private
 * overloads, which run the cipher through a CryptoStream over a MemoryStream. nqProtectedInterface
 * uses the decrypt path to turn an encrypted license file into assembly bytes, with a serial
 * number or hardware code as the key string.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace TubeBase.Licensing.TubeScanProtection
{
  [DebuggerStepThrough, DebuggerNonUserCode]
  [SecurityCritical]
  public class Crypt
  {
    private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

    [DebuggerHidden, DebuggerStepperBoundary, DebuggerNonUserCode, DebuggerStepThrough]
    [SecurityCritical]
    public static byte[] DecryptBytesFromBytes(byte[] aCipherData, string key)
    {
      // Both directions must use the same key string; decrypting with a different one usually
      // throws a CryptographicException when the padding is checked.
      return DecryptBytesFromBytes(aCipherData, GetKey(key), GetVec());
    }

    [DebuggerHidden, DebuggerStepperBoundary, DebuggerNonUserCode, DebuggerStepThrough]
    [SecurityCritical]
    public static byte[] EncryptBytesToBytes(byte[] aCipherData, string key)
    {
      return EncryptBytesToBytes(aCipherData, GetKey(key), GetVec());
    }

    [DebuggerHidden, DebuggerStepperBoundary, DebuggerNonUserCode, DebuggerStepThrough]
    [SecurityCritical]
    private static byte[] DecryptBytesFromBytes(byte[] aCipherData, byte[] aKey, byte[] aIV)
    {
      // Empty input is rejected as well as null, both with ArgumentNullException under the name
      // given here.
      if (aCipherData == null || aCipherData.Length == 0)
      {
        throw new ArgumentNullException("cipherText");
      }
      if (aKey == null || aKey.Length == 0)
      {
        throw new ArgumentNullException("Key");
      }
      byte[] numArray = null;
      using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
      {
        rijndaelManaged.Key = aKey;
        rijndaelManaged.IV = aIV;
        rijndaelManaged.Padding = PaddingMode.PKCS7;
        // Decryption reads through the CryptoStream, so the PKCS7 padding is checked and removed
        // when the last block is read.
        ICryptoTransform cryptoTransform = rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, rijndaelManaged.IV);
        using (MemoryStream memoryStream = new MemoryStream(aCipherData))
        {
          using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Read))
          {
            using (StreamReader streamReader = new StreamReader(cryptoStream))
            {
              using (MemoryStream memoryStream1 = new MemoryStream())
              {
                // Copying the whole stream yields the plaintext without padding; a wrong key or
                // truncated input surfaces here as an exception.
                cryptoStream.CopyTo(memoryStream1);
                numArray = memoryStream1.ToArray();
              }
            }
          }
        }
      }
      return numArray;
    }

    [DebuggerHidden, DebuggerStepperBoundary, DebuggerNonUserCode, DebuggerStepThrough]
    [SecurityCritical]
    private static byte[] EncryptBytesToBytes(byte[] aPlainData, byte[] aKey, byte[] aIV)
    {
      if (aPlainData == null || aPlainData.Length == 0)
      {
        throw new ArgumentNullException("plainText");
      }
      if (aKey == null || aKey.Length == 0)
      {
        throw new ArgumentNullException("Key");
      }
      byte[] toArray = null;
      using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
      {
        rijndaelManaged.Key = aKey;
        rijndaelManaged.IV = aIV;
        rijndaelManaged.Padding = PaddingMode.PKCS7;
        ICryptoTransform cryptoTransform = rijndaelManaged.CreateEncryptor(rijndaelManaged.Key, rijndaelManaged.IV);
        using (MemoryStream memoryStream = new MemoryStream())
        {
          using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
          {
            cryptoStream.Write(aPlainData, 0, aPlainData.Length);
            // Closing the CryptoStream writes the final padded block, so the MemoryStream is read
            // only after this using block ends.
            cryptoStream.Flush();
            cryptoStream.Close();
          }
          memoryStream.Flush();
          // With PKCS7 the output is rounded up to the next multiple of 16 bytes: 20 plain bytes
          // give 32 cipher bytes, and 16 give 32.
          toArray = memoryStream.ToArray();
        }
      }
      return toArray;
    }

    [DebuggerHidden, DebuggerStepperBoundary, DebuggerNonUserCode, DebuggerStepThrough]
    [SecurityCritical]
    private static byte[] GetKey(string key)
    {
      // Left-pads the key string to 16 characters and takes its ASCII bytes, giving a 16-byte key;
      // a 10-character key gets 6 padding characters in front. A key longer than 16 characters
      // makes Substring throw ArgumentOutOfRangeException.
      return Encoding.ASCII.GetBytes(string.Concat("0000000000000000".Substring(key.Length), key));
    }

    [DebuggerHidden, DebuggerStepperBoundary, DebuggerNonUserCode, DebuggerStepThrough]
    [SecurityCritical]
    private static byte[] GetVec()
    {
      // UTF-16 encoding turns the 8-character string into 16 bytes, the IV length needed for
      // Rijndael's default 128-bit block.
      return Encoding.Unicode.GetBytes("TESTVECT");
    }
  }
}
