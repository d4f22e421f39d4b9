

/*
 * Lists the states a license installation can end in.
 */
namespace TubeScanProtection
{
	public enum LicenseInstallationCode {Unknow, Failed, Created, Usable}
}
