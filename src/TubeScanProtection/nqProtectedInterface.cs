/*
 * Loads a feature-protection implementation from an encrypted license file at run time.
 * InstallProtectedInterface finds the first file ending in TubeScan.lic in the calling assembly's
 * folder and passes it to InstallProtectedInterfaceFrom. That method derives a 128-bit key from a
 * serial string, decrypts the file and loads the result as an assembly into the current AppDomain.
 * It then calls a static CreateInstance method on a named type to get an nqIFeatureProtection.
 * Decryption failures are logged and yield an empty byte array rather than an exception. The XOR
 * helpers and ReadAssemblyBytes read a whole file into memory without decrypting it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace TubeScanProtection
{
    /// <summary>
    /// Raised by InstallProtectedInterface when no license file is found next to the calling
    /// assembly.
    /// </summary>
    public class LicenseProtectionException : Exception
    {
        public LicenseProtectionException(string aMessage)
            : base(aMessage)
        {
        }
    }

    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    [SecurityCritical]
    public class nqProtectedInterface
    {
        /// <summary>
        /// Decrypts with Rijndael in its default CBC mode with a 128-bit block, so the IV must be
        /// 16 bytes and the key 16, 24 or 32 bytes.
        /// </summary>
        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        [DebuggerStepperBoundary]
        [DebuggerHidden]
        [SecurityCritical]
        static Byte[] DecryptBytesFromBytes(Byte[] aCipherData, Byte[] aKey, Byte[] aIV)
        {
            // Check arguments.
            if (aCipherData == null || aCipherData.Length <= 0)
                throw new ArgumentNullException("cipherText");
            if (aKey == null || aKey.Length <= 0)
                throw new ArgumentNullException("Key");
            Byte[] bytes = null;

            // Create an RijndaelManaged object
            // with the specified key and IV.
            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                // InstallProtectedInterfaceFrom supplies a 16-byte key, giving AES-128.
                rijAlg.Key = aKey;
                rijAlg.IV = aIV;

                // Padding is checked on the final block, so a wrong key usually fails here with a
                // CryptographicException, which is caught below.
                rijAlg.Padding = PaddingMode.PKCS7;

                // Create a decryptor to perform the stream transform.
                ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

                try
                {
                    // Create the streams used for decryption.
                    using (MemoryStream memeory = new MemoryStream(aCipherData))
                    {
                        using (CryptoStream cs = new CryptoStream(memeory, decryptor, CryptoStreamMode.Read))
                        {
                            // Read the decrypted bytes from the decrypting stream.
                            using (var srDecrypt = new StreamReader(cs))
                            {
                                using (var lms = new MemoryStream())
                                {
                                    // Copies straight from the CryptoStream rather than through
                                    // the text reader, so binary assembly data is not altered by
                                    // character decoding.
                                    cs.CopyTo(lms);
                                    bytes = lms.ToArray();
                                }
                            }
                        }
                    }
                }
                catch (CryptographicException ce)
                {
                    TubeLog.nqLog.LogException(ce);
                    // Callers get an empty array instead of an exception, so a wrong key shows up
                    // only in the log and in the later load step.
                    return new byte[0];
                }
            }
            return bytes;
        }

        /// <summary>
        /// Inverts every byte by XOR with 0xff and writes the result to aNewPath, replacing any
        /// existing file; running it twice restores the original.
        /// </summary>
        static void XorXorFile(String aPath, String aNewPath)
        {

            FileStream fileStream =
                new FileStream(aPath, FileMode.Open);
            byte[] bytes = new byte[fileStream.Length];
            int ValueIn = fileStream.Read(bytes, 0,
                                           bytes.Length);
            fileStream.Close();

            for (int j = 0; j < bytes.Length; j++)
			{
                // Example: 0x4D becomes 0xB2, and 0xB2 becomes 0x4D again.
                bytes[j] = (Byte)(bytes[j] ^ 0xff);
			}
            
            var newxorFS = new FileStream(aNewPath, FileMode.Create);
            newxorFS.Write(bytes, 0, bytes.Length);
            newxorFS.Flush();
            newxorFS.Close();
        }


        /// <summary>
        /// Applies the same byte inversion as XorXorFile but returns the bytes instead of writing
        /// them.
        /// </summary>
        static Byte[] XORAssemblyBytes(String aPath)
        {
            Byte[] bytes;
            // initialize the byte array with the stream length
            FileStream fileStream =
            new FileStream(aPath, FileMode.Open);
            bytes = new byte[fileStream.Length];
            int ValueIn = fileStream.Read(bytes, 0,
                                           bytes.Length);
            fileStream.Close();

            for (int j = 0; j < bytes.Length; j++)
            {
                bytes[j] = (Byte)(bytes[j] ^ 0xff);
            }
            return bytes;
        }

        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        [DebuggerStepperBoundary]
        [DebuggerHidden]
        [SecurityCritical]
        static Byte[] DecryptAssemblyBytes(String aPath, Byte[] aKey, Byte[] aIV)
        {
            Byte[] encryptedBytes;
            // Reads the whole encrypted file into memory before decrypting; an empty file reaches
            // the argument check in DecryptBytesFromBytes and throws ArgumentNullException.
            using (Stream source = new FileStream(aPath, FileMode.Open))
            {
                // initialize the byte array with the stream length
                encryptedBytes = new byte[source.Length];

                // copy the bytes from the stream to the byte array
                source.Read(encryptedBytes, 0, encryptedBytes.Length);

                source.Close();
            }

            return DecryptBytesFromBytes(encryptedBytes, aKey, aIV);
        }

        /// <summary>
        /// Returns the file's raw contents with no decryption or inversion.
        /// </summary>
        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        [DebuggerStepperBoundary]
        [DebuggerHidden]
        [SecurityCritical]
        static Byte[] ReadAssemblyBytes(String aPath)
        {
           
            FileStream fileStream =
                new FileStream(aPath, FileMode.Open);
            byte[] bytes = new byte[fileStream.Length];
            int ValueIn = fileStream.Read(bytes, 0,
                                           bytes.Length);
            fileStream.Close();
            return bytes;
        }

        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        [DebuggerStepperBoundary]
        [DebuggerHidden]
        [SecurityCritical]
        public static nqIFeatureProtection InstallProtectedInterface(String aSN, String aClassName = null)
        {
            var currentFolder = Assembly.GetCallingAssembly().CodeBase;
            currentFolder = Path.GetDirectoryName(currentFolder);

            if(currentFolder.StartsWith(@"file:///", StringComparison.CurrentCultureIgnoreCase))
                 currentFolder = currentFolder.Substring(@"file:///".Length);
            if(currentFolder.StartsWith(@"file:\", StringComparison.CurrentCultureIgnoreCase))
                currentFolder = currentFolder.Substring(@"file:\".Length);
	
            // Searches only the top folder and takes the first match returned.
            var findPath = Directory.EnumerateFiles(currentFolder, "*TubeScan.lic", SearchOption.TopDirectoryOnly).FirstOrDefault();
            if(String.IsNullOrWhiteSpace(findPath))
                throw new LicenseProtectionException("License protection: license file not found on system!");
            // The license file itself is the encrypted assembly; no tamper file is passed.
            return InstallProtectedInterfaceFrom(findPath, aSN, aClassName: aClassName);        
        }

        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        [DebuggerStepperBoundary]
        [DebuggerHidden]
        [SecurityCritical]
        public static nqIFeatureProtection InstallProtectedInterfaceFrom(String aAssemblyPath, String aSN, String aTamperFile = null, String aClassName = null)
        {
            // Left-pads the serial with '0' to 16 characters, e.g. "12345" becomes
            // "0000000000012345"; a serial longer than 16 characters makes Substring throw
            // ArgumentOutOfRangeException.
            String formattedSN = "0000000000000000".Substring(aSN.Length) + aSN;
            // 16 ASCII characters give the 16-byte key.
            var KEY = Encoding.ASCII.GetBytes(formattedSN);
            // UTF-16 encoding of an 8-character string gives exactly the 16-byte IV the cipher
            // needs.
            var bytes = DecryptAssemblyBytes(aAssemblyPath, KEY, Encoding.Unicode.GetBytes("TESTVECT"));
            var target = AppDomain.CurrentDomain.Load(bytes);

            // Falls back to nqFeatureProtection when no class name is given; the type is looked up
            // in the same namespace as nqIFeatureProtection.
            var className = String.IsNullOrWhiteSpace(aClassName) ? "nqFeatureProtection" : aClassName;
            var createMethodInfo =
                target.GetType(String.Format("{0}.{1}", typeof (nqIFeatureProtection).Namespace, className))
                      .GetMethod(
                          "CreateInstance",
                          BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            Object featureProtector = null;
            try
            {
                // The target argument is ignored for a static method; the tamper file path,
                // possibly null, is the only parameter.
                featureProtector = createMethodInfo.Invoke(target, new Object[] { aTamperFile });
            }
            catch (TargetInvocationException toe)
            {
                TubeLog.nqLog.LogException(toe);
                // Rethrows the exception raised inside CreateInstance, so callers see the real
                // cause rather than the reflection wrapper.
                throw toe.InnerException;
            }
            catch (Exception e)
            {
                TubeLog.nqLog.LogException(e);
                throw e.InnerException;
            }

            // Yields null if the created object does not implement nqIFeatureProtection.
            return featureProtector as nqIFeatureProtection;
        }
    }
}
