/*
 * Declares enums for base-layer choices: sequential task kinds, timing slots for filter and image
 * processing steps, pixel data formats, job update modes, mask methods, orientations, server modes
 * and shape types.
 */
namespace TubeBase
{
    public enum SequentialTaskType
    {
        ReinitBlobFilter,
        NormalInspection,
        TimeOut,
        Break,
        SpecialFromDefectQueue,
        ShowDefectImage,
        SpecialFromRollMapContinue,
        SpecialShowLastDefaultLiveView,
        EmergencyRestartInspection
    }

    /// <summary>
    /// One slot per measured processing step, covering sum, blur, split, morphology and blob
    /// filtering steps and the totals.
    /// </summary>
    public enum fiStatisticEntry
    {
        fiSeMMSum,
        fiSeMMBlur,
        fiSeMMSplit,
        fiSeMMMinMax,
        fiSeMMErode,
        fiSeMMDilate,
        fiSeDDSum,
        fiSeDDCompare,
        fiSeDDMorph,
        fiSeDDLaneMask,
        fiSeDDBlobFilter,
        fiSeDDErrorAssign,
        fiSeProcessFilter_Total,
        fiSeProcessFilter_PostProcess,
        fiSeProcessImage_Total,
        fiSeProcessImage_BuildObjectsMap,
        fiSeProcessImage_ResetObjectsInfo,
        fiSeProcessImage_CollectObjectsInfo,
        fiSeProcessImage_ProcessBlobs,
        fiSeProcessImage_Sort
    }

    /// <summary>
    /// dfBGRA and dfDefault share the value 0, so the default format is BGRA; converting 0 to a
    /// name may give either of the two.
    /// </summary>
    public enum nqDataFormat
    {
        dfBGRA = 0,
        dfDefault = 0,
        dfRGBA = 1,
        dfRGB = 2
    }

    /// <summary>
    /// undefined comes first, so it is the value 0 that an unset field of this type holds.
    /// </summary>
    public enum nqJobUpdateMode
    {
        undefined,
        jumLoad,
        jumSave,
        jumChange,
        jumRemove
    }

    public enum nqMaskMethod
    {
        /// <summary>
        /// None comes first, so an unset mask method defaults to None.
        /// </summary>
        None,
        Black,
        White,
        RemoveRed,
        RemoveGreen,
        RemoveBlue,
        Colorize,
        ColorizeButKeepBlueChannel
    }

    public enum nqOrientationIndex
    {
        LeftToRight,
        TopDown,
        RightToLeft,
        BottomUp
    }

    public enum nqServerMode
    {
        nqNone,
        nqLocal,
        nqNetwork
    }

    public enum nqShapeType
    {
        Rectangle,
        Ellipse,
        Polygon,
        PixelMask
    }
}
