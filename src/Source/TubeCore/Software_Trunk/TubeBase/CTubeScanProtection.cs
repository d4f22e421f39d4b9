#pragma warning disable 168


namespace TubeScanProtection
{
	public enum LicenseInstallationCode {Unknow, Failed, Created, Usable}
}
#pragma warning restore 168
