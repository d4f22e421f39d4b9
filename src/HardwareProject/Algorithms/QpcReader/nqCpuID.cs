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
			MaxLength = CPUId.Length > 16 ? 16 : CPUId.Length;
			CPUId = CPUId.Substring(0, MaxLength);
			return (CPUId);
        }

        public static string Code
        {
            get
            {
                string CPUId = GetCPUId();

                using (SHA1 sha1 = SHA1.Create())
                {
                    byte[] plainByte = EncryptStringToBytes(CPUId, "_?CPUID?", "CPUCODE?").Reverse().ToArray();
                    return ByteArrayToString(sha1.ComputeHash(plainByte).Reverse().Take(8).ToArray());
                }
            }
        }

        private static byte[] EncryptStringToBytes(string aText, string aKey, string aIV)
        {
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
            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                rijAlg.Key = aKey;
                rijAlg.IV = aIV;
                rijAlg.Padding = PaddingMode.PKCS7;

                ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);
                using (MemoryStream msEncrypt = new MemoryStream())
                {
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
                hash.Append(theByte.ToString("X2"));
            }
            return hash.ToString();
        }
    }
}
