/*
 * Builds hexadecimal licence codes from the machine's hardware identity. WMI supplies the first
 * processor's ProcessorId, cut to 16 characters, and the first non-empty base board serial number.
 * The text becomes UTF-16 bytes and is encrypted with Rijndael under fixed key and IV strings. The
 * ciphertext is reversed and hashed with SHA-1, and the hash is reversed and cut to a chosen
 * number of bytes before hex formatting. Code and GetCode share this pipeline, so equal hardware
 * text gives equal codes.
 */
using System;
using System.Linq;
using System.Management;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace TubeBase
{
    public static class nqCpuID
    {
        private static string GetCPUId16()
        {
			string CPUId = GetCPUId();
			int MaxLength = CPUId.Length > 16 ? 16 : CPUId.Length;
			CPUId = CPUId.Substring(0, MaxLength);
			return (CPUId);
		}

        private static string GetCPUId()
        {
			string CPUId = String.Empty;
        	ManagementClass managClass = new ManagementClass("Win32_Processor");
			int MaxLength;
	        foreach (ManagementObject managObj in managClass.GetInstances())
	        {
	            if (CPUId == String.Empty)
	            {
	                 CPUId = managObj.Properties["ProcessorId"].Value.ToString();
	            }
	        }	
			// Only the first instance with a non-empty ProcessorId is kept, though every processor
			// is still enumerated; a 20-character id keeps its first 16 characters.
			MaxLength = CPUId.Length > 16 ? 16 : CPUId.Length;
			CPUId = CPUId.Substring(0, MaxLength);
			return (CPUId);
        }

        public static string Code
        {
            get
            {
                string CPUId = GetCPUId();

                // SHA-1 gives 20 bytes, Reverse().Take(8) keeps bytes 19 down to 12, and these
                // become 16 hex characters; an empty processor id reaches EncryptBytesToBytes as
                // zero bytes and throws ArgumentNullException.
                using (SHA1 sha1 = SHA1.Create())
                {
                    byte[] plainByte = EncryptStringToBytes(CPUId, "_?CPUID?", "CPUCODE?").Reverse().ToArray();
                    return ByteArrayToString(sha1.ComputeHash(plainByte).Reverse().Take(8).ToArray());
                }
            }
        }

        /// <summary>Licence id of the processor (the code of the first processor's id)</summary>
        public static string CpuCode
        {
            get { return Code; }
        }

        /// <summary>Licence id of the processors, read one by one (equals CpuCode on a machine with one processor)</summary>
        public static string CpuCodeSlow
        {
            get
            {
                string CPUIds = String.Empty;
                // Unlike CpuCode, every processor's id is appended, each cut to 16 characters, so
                // two processors give up to 32 characters of input.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (ManagementObject managObj in searcher.Get())
                    {
                        string CPUId = managObj["ProcessorId"].ToString();
                        CPUIds += CPUId.Substring(0, CPUId.Length > 16 ? 16 : CPUId.Length);
                    }
                }
                return GetCode(CPUIds, 8);
            }
        }

        /// <summary>Licence id of the machine: processor id and main board serial number (8 hex digits)</summary>
        public static string SystemID
        {
            get { return GetCode(GetCPUId() + GetBaseBoardSerial(), 4); }
        }

        /// <summary>Licence id of the machine: processor id and main board serial number (16 hex digits)</summary>
        public static string SystemIDLong
        {
            get { return GetCode(GetCPUId() + GetBaseBoardSerial(), 8); }
        }

        private static string GetBaseBoardSerial()
        {
            string serial = String.Empty;
            ManagementClass managClass = new ManagementClass("Win32_BaseBoard");
            foreach (ManagementObject managObj in managClass.GetInstances())
            {
                if (serial == String.Empty)
                {
                    // Convert.ToString turns a null value into an empty string and Trim empties a
                    // blank one, so such a board leaves serial empty and the next board is tried.
                    serial = Convert.ToString(managObj.Properties["SerialNumber"].Value).Trim();
                }
            }
            return serial;
        }

        /// <summary>
        /// aLength is the number of hash bytes kept, giving 2 × aLength hex digits; Take caps it at
        /// the 20 bytes SHA-1 produces.
        /// </summary>
        private static string GetCode(string aText, int aLength)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] plainByte = EncryptStringToBytes(aText, "_?CPUID?", "CPUCODE?").Reverse().ToArray();
                return ByteArrayToString(sha1.ComputeHash(plainByte).Reverse().Take(aLength).ToArray());
            }
        }

        private static byte[] EncryptStringToBytes(string aText, string aKey, string aIV)
        {
            // Each 8-character key and IV literal becomes 16 bytes in UTF-16, matching a 128-bit
            // key and RijndaelManaged's default 128-bit block.
            byte[] plainByte = Encoding.Unicode.GetBytes(aText);
            byte[] Key = Encoding.Unicode.GetBytes(aKey);
            byte[] IV = Encoding.Unicode.GetBytes(aIV);

            return EncryptBytesToBytes(plainByte, Key, IV);
        }

        private static byte[] EncryptBytesToBytes(byte[] aPlainData, byte[] aKey, byte[] aIV)
        {
            if (aPlainData == null || aPlainData.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (aKey == null || aKey.Length <= 0)
                throw new ArgumentNullException("Key");

            byte[] encrypted;
            // With PKCS7 the output is whole 16-byte blocks, plus a full block when input is
            // aligned: a 16-character id is 32 bytes and encrypts to 48.
            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                rijAlg.Key = aKey;
                rijAlg.IV = aIV;
                rijAlg.Padding = PaddingMode.PKCS7;

                ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // Closing the CryptoStream before ToArray writes the final padded block into
                    // the memory stream.
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(aPlainData, 0, aPlainData.Length);
                        csEncrypt.Flush();
                        csEncrypt.Close();
                    }
                    msEncrypt.Flush();
                    encrypted = msEncrypt.ToArray();
                }
            }
            return encrypted;
        }

        private static string ByteArrayToString(byte[] aBytes)
        {
            StringBuilder hash = new StringBuilder();
            foreach (byte theByte in aBytes)
            {
                // X2 writes each byte as two uppercase hex digits with leading zero, so 0x0A
                // becomes 0A.
                hash.Append(theByte.ToString("X2"));
            }
            return hash.ToString();
        }
    }
}
