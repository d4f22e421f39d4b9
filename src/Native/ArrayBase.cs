/*
 * Groups three native image buffers (defect mask, defect image and reference image) under one
 * object. The public constructor stores buffers supplied by the caller. The protected constructor
 * and protected setters let a derived class, such as RewinderImageBuffer in this document,
 * allocate and replace the buffers itself.
 */
using System.Drawing.Imaging;
using System.Windows;
using Drawing = System.Drawing;

namespace TubeBase
{
    #region DefectImageBuffers class =====================================================

    public class DefectImageBuffers
    {
        protected DefectImageBuffers()
        {           
        }
        /// <summary>
        /// Parameters arrive in the order mask, defect, reference, which is not the order of the
        /// assignments below, so callers must match the parameter positions.
        /// </summary>
        public DefectImageBuffers(Native.ExclusiveNativeBuffer aDefectMaskImageBuffer, Native.ExclusiveNativeBuffer aDefectImageBuffer, Native.ExclusiveNativeBuffer aReferenceImageBuffer)
        {
            DefectImageBuffer = aDefectImageBuffer;
            DefectMaskImageBuffer = aDefectMaskImageBuffer;
            ReferenceImageBuffer = aReferenceImageBuffer;
        }

        public Native.ExclusiveNativeBuffer DefectMaskImageBuffer { get; protected set; }
        public Native.ExclusiveNativeBuffer DefectImageBuffer { get; protected set; }
        public Native.ExclusiveNativeBuffer ReferenceImageBuffer { get; protected set; }
    }
    #endregion DefectImageBuffers class =====================================================
}
