/*
 * Exception type that carries only a message and adds nothing to Exception.
 */
using System;

namespace TubeBase.Licensing.TubeScanProtection
{
  public class LicenseProtectionException : Exception
  {
    public LicenseProtectionException(string aMessage) : base(aMessage)
    { }
  }
}
