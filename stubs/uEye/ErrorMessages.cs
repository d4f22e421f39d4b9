// Stand-in for the maker's uEye camera SDK wrapper assembly: ErrorMessages, the SDK's return codes and command constants the camera code uses.
public static class ErrorMessages
{
    public const int IS_NO_SUCCESS = -1;
    public const int IS_SUCCESS = 0;
    public const int IS_CANT_OPEN_DEVICE = 3;
    /// <summary>Reported when a camera cannot be opened (the SDK's IS_CANT_OPEN_DEVICE).</summary>
    public const int CAMERA_NOT_INITIALIZED = IS_CANT_OPEN_DEVICE;

    public const int IS_RENUM_BY_HOST = 1;

    public const int IS_GET_COLOR_MODE = 0x8000;

    public const int IS_CONV_MODE_NONE = 0x0000;
    public const int IS_CONV_MODE_SOFTWARE = 0x0001;
    public const int IS_CONV_MODE_SOFTWARE_3X3 = 0x0002;
    public const int IS_CONV_MODE_SOFTWARE_5X5 = 0x0004;
    public const int IS_CONV_MODE_HARDWARE_3X3 = 0x0008;
    public const int IS_CONV_MODE_OPENCL_3X3 = 0x0020;
    public const int IS_CONV_MODE_OPENCL_5X5 = 0x0040;

    public const int IS_EDGE_ENHANCEMENT_CMD_SET = 4;
    public const int IS_DEVICE_FEATURE_CMD_SET_SHUTTER_MODE = 6;
    public const int IS_DEVICE_FEATURE_CMD_GET_SHUTTER_MODE = 7;
    public const int IS_SET_GAINBOOST_OFF = 0x0000;
    public const int IS_SET_GAINBOOST_ON = 0x0001;
    public const int IS_PIXELCLOCK_CMD_GET = 5;
    public const int IS_PIXELCLOCK_CMD_SET = 6;
    public const int IS_AOI_IMAGE_SET_AOI = 0x0001;
    public const int IS_IO_CMD_FLASH_SET_PARAMS = 20;
    public const int IS_EXPOSURE_CMD_SET_EXPOSURE = 12;
    public const int IS_SET_ROP_MIRROR_UPDOWN = 0x0008;
    public const int IS_SET_ROP_MIRROR_LEFTRIGHT = 0x0010;
}
