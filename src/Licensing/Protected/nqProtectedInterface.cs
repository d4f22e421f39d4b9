/*
 * Turns an encrypted license file into a live feature-protection object. DecryptAssemblyBytes
 * reads the whole file and decrypts it with the given serial or license key.
 * InstallProtectedInterfaceFrom then loads the decrypted bytes as an assembly into the current
 * AppDomain and finds a type by name in the namespace of nqIFeatureProtection. It calls that
 * type's static CreateInstance factory with a tamper-file path and stamps the result with the
 * license file path before returning it.
 */
using System;
using System.IO;
using System.Reflection;

using TubeScanProtection;
using NLog;
using System.Diagnostics;
using System.Security;
using Crypt = Brilato.Licensing.Crypt;

namespace Brilato.Licensing
{
	/// <summary>
	/// Interface's wrapper
	/// </summary>
	[SecurityCritical]
    [DebuggerNonUserCode, DebuggerStepThrough]
    public class nqProtectedInterface
	{
        private static Logger logger = LogManager.GetCurrentClassLogger();


        [SecurityCritical]
        [DebuggerNonUserCode, DebuggerStepThrough, DebuggerHidden, DebuggerStepperBoundary]
        private static byte[] DecryptAssemblyBytes(string aPath, string sn)
		{
			// Open the stream
			byte[] cipherBytes;
			// Any exception from reading, decrypting or loading reaches the caller; tsLicense
			// takes it as a failed key or file and moves on.
			using (Stream s = new FileStream(aPath, FileMode.Open))
			{
				cipherBytes = new byte[s.Length];
				s.Read(cipherBytes, 0, cipherBytes.Length);
				s.Close();
			}

			return Crypt.DecryptBytesFromBytes(cipherBytes, sn);
		}

		/// <summary>
		/// Instantiate a feature protection class
		/// </summary>
		/// <param name="aAssemblyPath">Path to the encrypted assembly</param>
		/// <param name="aTamperFile">Path to the encrypted tamper file</param>
		/// <param name="aClassName">The class name</param>
		/// <param name="aSN">Serial number and license key</param>
		/// <returns></returns>
		[SecurityCritical]
        [DebuggerNonUserCode, DebuggerStepThrough, DebuggerHidden, DebuggerStepperBoundary]
        public static nqIFeatureProtection InstallProtectedInterfaceFrom(string aAssemblyPath, string aSN, string aTamperFile = null, string aClassName = null)
		{
			byte[] dBytes = DecryptAssemblyBytes(aAssemblyPath, aSN);

			Assembly dAssembly = System.AppDomain.CurrentDomain.Load(dBytes);

			// With no class name given, the type looked up is "<namespace of
			// nqIFeatureProtection>.nqFeatureProtection".
			string dClassName = string.IsNullOrWhiteSpace(aClassName) ? "nqFeatureProtection" : aClassName;
			MethodInfo dMethodInfo = dAssembly.GetType(
					string.Format("{0}.{1}", typeof(nqIFeatureProtection).Namespace, dClassName)
				).GetMethod("CreateInstance", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);

			object obj = null;
			try
			{
				obj = dMethodInfo.Invoke(
					null,
					new object[] { aTamperFile }
				);
			} catch
			{
                // If the factory throws with the given tamper path (null from tsLicense), it is
                // retried once with a path made by replacing ".lic" with ".li1", e.g. "a.lic"
                // becomes "a.li1"; a second failure propagates.
                aTamperFile = aAssemblyPath.Replace(".lic", ".li1");
                obj = dMethodInfo.Invoke(
                    null,
                    new object[] { aTamperFile }
                );
            }

            (obj as nqIFeatureProtection).FileWithPath = aAssemblyPath;

            return obj as nqIFeatureProtection;
		}
	}
}
