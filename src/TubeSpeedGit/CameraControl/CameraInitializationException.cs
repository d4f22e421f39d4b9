using System;

namespace TubeBase
{
    /// <summary>
    /// A camera could not be opened; <see cref="ReturnCode"/> is the camera SDK's answer.
    /// </summary>
    public class CameraInitializationException : Exception
    {
        public readonly int ReturnCode;

        public CameraInitializationException(int aReturnCode, string aMessage)
            : base(aMessage)
        {
            ReturnCode = aReturnCode;
        }
    }
}
