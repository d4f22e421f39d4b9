// Stand-in for the maker's TubeHardware assembly: the notification delegates of the traversing-camera hardware (special modes, distance between images, trigger offset).
namespace TubeHardware
{
    public delegate void NotifyUpdateSpecialModesHandler(bool fullResolution, ushort distanceBetweenImages_EncoderPulses);

    public delegate void NotifyUpdateDistanceBetweenImagesHandler(bool fullResolution, int encoderPulses, ResetTriggerOffsetControl resetTriggerOffsetControl);

    public delegate void NotifyUpdateTriggerOffsetHandler(bool fullResolution, int encoderPulses);
}
