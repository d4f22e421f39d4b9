/*
 * Declares a delegate type taking any arguments and returning an int.
 */
namespace TubeScanProtection
{
    public delegate int FeatureMethod(params object[] obj);
}
