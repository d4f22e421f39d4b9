// Stand-in for the maker's TubeHardware assembly: uEyeThreadClass.CheckUEyeReturnCode, turning a uEye return code other than success into an exception.
using System;

namespace TubeHardware
{
    public static class uEyeThreadClass
    {
        public static void CheckUEyeReturnCode(int aReturnCode)
        {
            CheckUEyeReturnCode(aReturnCode, aReturnCode);
        }

        /// Throws, reporting aErrorCode, when the uEye call did not answer IS_SUCCESS.
        public static void CheckUEyeReturnCode(int aReturnCode, int aErrorCode)
        {
            if (aReturnCode != ErrorMessages.IS_SUCCESS)
            {
                throw new Exception(string.Format("uEye call failed with return code {0} (error {1}).", aReturnCode, aErrorCode));
            }
        }
    }
}
