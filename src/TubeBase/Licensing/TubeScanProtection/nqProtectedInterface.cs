/*
 * Loads the feature protection implementation from an encrypted assembly file. The file is read
 * whole, decrypted by Crypt with the given code as key, and loaded into the current application
 * domain. A static CreateInstance factory on a named type in that assembly then returns an
 * nqIFeatureProtection. tsLicense calls this once per candidate code and treats any exception as a
 * failed attempt.
 */
using global::TubeScanProtection;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;

namespace TubeBase.Licensing.TubeScanProtection
{
  [DebuggerStepThrough, DebuggerNonUserCode]
  [SecurityCritical]
  public class nqProtectedInterface
  {
    private static Logger logger = LogManager.GetCurrentClassLogger();

    [DebuggerHidden, DebuggerStepperBoundary, DebuggerNonUserCode, DebuggerStepThrough]
    [SecurityCritical]
    private static byte[] DecryptAssemblyBytes(string aPath, string sn)
    {
      byte[] numArray;
      // FileMode.Open throws if the file is missing; the buffer is sized to the full file length
      // and filled by a single Read.
      using (Stream fileStream = new FileStream(aPath, FileMode.Open))
      {
        numArray = new byte[fileStream.Length];
        fileStream.Read(numArray, 0, numArray.Length);
        fileStream.Close();
      }
      return Crypt.DecryptBytesFromBytes(numArray, sn);
    }

    [DebuggerHidden, DebuggerStepperBoundary, DebuggerNonUserCode, DebuggerStepThrough]
    [SecurityCritical]
    public static nqIFeatureProtection InstallProtectedInterfaceFrom(string aAssemblyPath, string aSN, string aTamperFile = null, string aClassName = null)
    {
      // A code that does not fit the file makes decryption throw, which is how callers detect a
      // wrong code.
      byte[] numArray = nqProtectedInterface.DecryptAssemblyBytes(aAssemblyPath, aSN);
      Assembly assembly = AppDomain.CurrentDomain.Load(numArray);
      // The type name is the interface's namespace plus the class name, defaulting to
      // nqFeatureProtection; since throwOnError is false, a missing type gives null and the next
      // line then throws NullReferenceException.
      Type type = assembly.GetType(
        string.Format("{0}.{1}", typeof(nqIFeatureProtection).Namespace, string.IsNullOrWhiteSpace(aClassName) ? "nqFeatureProtection" : aClassName),
        false);
      MethodInfo methodInfo = type.GetMethod("CreateInstance", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
      // aTamperFile is the factory's only argument; a result that does not implement
      // nqIFeatureProtection comes back as null.
      return methodInfo.Invoke(null, new object[] { aTamperFile }) as nqIFeatureProtection;
    }
  }
}
