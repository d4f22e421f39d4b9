/*
 * Allocates and frees a fixed set of native image buffers, plus per-camera buffer arrays and
 * per-traversing-image arrays of buffers and locks, all sized from one set of dimensions. The
 * sizing constructor calls CreateBuffers, which records the dimensions and hands them to
 * InternalCreateBuffers. A later CreateBuffers call frees the buffers through DestroyBuffers and
 * reallocates them, but only when a main dimension grew or a traversing-camera setting changed, so
 * the main dimensions never shrink. Callers read the public buffer fields directly, and
 * Dispose(true) releases them through the same DestroyBuffers used before each rebuild.
 */
using AuxiliaryFunctions;
using System;
using System.Linq;
using System.Threading;
using TubeAlgorithms;

namespace TubeBase
{
    /// <summary>
    /// Each rebuild replaces the field values with new buffers, so code that keeps a buffer
    /// reference across a CreateBuffers call holds one that DestroyBuffers has already passed to
    /// SafeDispose.
    /// </summary>
    public class tsMemory : IDisposable
    {
        #region members

        #region public members

        #region normal live and inspection (native reference implementation) buffers

        /// <summary>
        /// Holds RepeatsInReferenceImage × height plus 102 rows at full width; with 3 repeats and
        /// height 1000 that is 3102 rows. mSnapshot and mReferenceClone are derived from it through
        /// CloneEmpty.
        /// </summary>
        public Native.ExclusiveNativeBuffer mReference;
        public Native.ExclusiveNativeBuffer mSnapshot;

        public Native.ExclusiveNativeBuffer mReferenceClone;
        /// <summary>
        /// Built with the same constructor arguments as mReference instead of through CloneEmpty,
        /// so its row count follows the same formula.
        /// </summary>
        public Native.ExclusiveNativeBuffer mReferenceCloneCopy;
        /// <summary>
        /// Exactly width × height, without the 102 extra rows that the reference and live-copy
        /// buffers get.
        /// </summary>
        public Native.ExclusiveNativeBuffer mReferenceWithoutExtraLines;
        /// <summary>
        /// Its row count is the maximum distance between traversing camera images in stripe-camera
        /// lines, not the image height.
        /// </summary>
        public Native.ExclusiveNativeBuffer mReferenceImageSequence;
        /// <summary>
        /// Height plus 102 rows, the same size as the feature-map and roll-map buffers.
        /// </summary>
        public Native.ExclusiveNativeBuffer mCurrentLiveImageCopy;
        public Native.ExclusiveNativeBuffer mRollMapDefectReferenceBuffer;

        public Native.ExclusiveNativeBuffer mRollMapDefectReferenceWithMaskBuffer;
        public Native.ExclusiveNativeBuffer mRollMapDefectImageBuffer;
        public Native.ExclusiveNativeBuffer mRollMapDefectMaskBuffer;

        /// <summary>
        /// Assigned and disposed only when tsProductionLicense.IsQLinkRewinder is set; otherwise
        /// nothing here assigns it, so readers must expect null.
        /// </summary>
        public RewinderImageBuffer mRewinderBuffers;

        /// <summary>
        /// Fixed at 0x20000 (131072) rows whatever the height, and the only buffer built with -1 as
        /// first constructor argument instead of 0.
        /// </summary>
        public Native.ExclusiveNativeBuffer StripedBitmapRingBuffer;

        /// <summary>
        /// One buffer per stripe camera, each stripe width × sensor height; index i refers to the
        /// same camera in both arrays.
        /// </summary>
        public Native.ExclusiveNativeBuffer[] WhiteBalanceBuffer;
        public Native.ExclusiveNativeBuffer[] WhiteBalanceShadowBuffer;

        public Native.ExclusiveNativeBuffer mFeatureMapByte;
        /// <summary>
        /// Each live/Shadow pair here and below is allocated with identical dimensions; nothing in
        /// this class copies between the two, so keeping a pair in step is up to the callers.
        /// </summary>
        public Native.ExclusiveNativeBuffer mFeatureMapByteShadow;
        public Native.ExclusiveNativeBuffer mFeatureMapDWord;
        public Native.ExclusiveNativeBuffer mFeatureMapDWordShadow;

        public Native.ExclusiveNativeBuffer mInspectionZones;
        public Native.ExclusiveNativeBuffer mInspectionZonesShadow;

        public Native.ExclusiveNativeBuffer mPrimaryInspectionZonesByte;
        public Native.ExclusiveNativeBuffer mPrimaryInspectionZonesByteShadow;

        public Native.ExclusiveNativeBuffer mSecondaryInspectionZonesByte;
        public Native.ExclusiveNativeBuffer mSecondaryInspectionZonesByteShadow;

        public Native.ExclusiveNativeBuffer mMatrixInspectionZonesByte;
        public Native.ExclusiveNativeBuffer mMatrixInspectionZonesByteShadow;

        public Native.ExclusiveNativeBuffer mZonePixelMap;
        /// <summary>
        /// Quarter width (integer division) at full height, unlike mZonePixelMap, which is full
        /// width.
        /// </summary>
        public Native.ExclusiveNativeBuffer mZoneDataTempBuffer1;

        public Native.ExclusiveNativeBuffer mLaneInfoByte;
        public Native.ExclusiveNativeBuffer mLaneInfoByteShadow;

        /// <summary>
        /// All six zone-editing buffers use the same quarter width and full height as
        /// mZoneDataTempBuffer1.
        /// </summary>
        public Native.ExclusiveNativeBuffer mZoneEditingContourByteBuffer;
        public Native.ExclusiveNativeBuffer mZoneEditingMagicWandByteBuffer;
        public Native.ExclusiveNativeBuffer mZoneEditingMagicWandPostProcessingByteBuffer;
        public Native.ExclusiveNativeBuffer mZoneEditingMagicWandFloodBoundsByteBuffer;
        public Native.ExclusiveNativeBuffer mZoneEditingExtractedLabelByteBuffer;
        public Native.ExclusiveNativeBuffer mZoneEditingEdgesByteBuffer;

        /// <summary>
        /// The GrRGB tuple buffers are full width × height with no extra rows; the Ref, Shadow, Tmp
        /// and Live groups all share that size.
        /// </summary>
        public Native.ExclusiveNativeBufferGrRGBTuple mAvgRefGrRGB;
        public Native.ExclusiveNativeBufferGrRGBTuple mMinRefGrRGB;
        public Native.ExclusiveNativeBufferGrRGBTuple mMaxRefGrRGB;

        public Native.ExclusiveNativeBufferGrRGBTuple mAvgRefGrRGBShadow;
        public Native.ExclusiveNativeBufferGrRGBTuple mMinRefGrRGBShadow;
        public Native.ExclusiveNativeBufferGrRGBTuple mMaxRefGrRGBShadow;

        public Native.ExclusiveNativeBufferGrRGBTuple mMinRefGrRGBTmp;
        public Native.ExclusiveNativeBufferGrRGBTuple mMaxRefGrRGBTmp;

        public Native.ExclusiveNativeBufferGrRGBTuple mAvgLiveGrRGB;
        public Native.ExclusiveNativeBufferGrRGBTuple mMinLiveGrRGB;
        public Native.ExclusiveNativeBufferGrRGBTuple mMaxLiveGrRGB;

        public Native.ExclusiveNativeBufferGrRGBTuple mMinLiveGrRGBTmp;
        public Native.ExclusiveNativeBufferGrRGBTuple mMaxLiveGrRGBTmp;

        /// <summary>
        /// Built with the RGB tuple type, as are mDefect and mDefectPrepared, while mDefectResult
        /// uses the GrRGB tuple type.
        /// </summary>
        public Native.ExclusiveNativeBufferRGBTuple mBufferTmp1;

        public Native.ExclusiveNativeBufferRGBTuple mDefect;
        public Native.ExclusiveNativeBufferRGBTuple mDefectPrepared;
        public Native.ExclusiveNativeBufferGrRGBTuple mDefectResult;
        /// <summary>
        /// Its height is 6 × height + height, so 7 × height: for height 1000 that is 7000 rows.
        /// </summary>
        public Native.ExclusiveNativeBuffer mDefectResultZoom;

        #endregion

        #region _Traversing buffers

        /// <summary>
        /// Stripe width per camera × full height, not the traversing image size.
        /// </summary>
        public Native.ExclusiveNativeBuffer TraversingCameraMasterStripeSyncLedsOffImage;
        public Native.ExclusiveNativeBuffer TraversingCameraMasterStripeSyncLedsOnImage;

        /// <summary>
        /// One lock per entry of TraversingCameraImages, built from the same count; both arrays are
        /// recreated together on each rebuild, so lock i guards image i only within one build.
        /// </summary>
        public System.Threading.ReaderWriterLockSlim[] TraversingCameraImageReaderWriterLockSlims;
        public Native.ExclusiveNativeBuffer[] TraversingCameraImages;

        // And client must in any case lock on this object before using...
        public object TraversingCameraReferenceImageLock = new object();

        /// <summary>
        /// Sized by the traversing image width and height. TraversingCameraReferenceImageLock is
        /// created once with the object and survives rebuilds, unlike this buffer.
        /// </summary>
        public Native.ExclusiveNativeBuffer TraversingCameraReferenceImage;

        #endregion

        #region Lane areas

        // 2 versions to be used by UI/logic and visualization...
        public int[] mLaneAreas = new int[32];
        /// <summary>
        /// Both lane-area arrays have a fixed 32 entries and are neither resized by CreateBuffers
        /// nor touched by DestroyBuffers.
        /// </summary>
        public int[] mLaneAreasShadow = new int[32];

        #endregion

        #endregion

        #region protected members

        /// <summary>
        /// Dimensions of the last allocation. CreateBuffers only raises them, except the traversing
        /// image width and height, which take each new value. They start at 0, so a first call with
        /// positive values reallocates.
        /// </summary>
        protected int currentWidth;
        protected int currentHeight;
        protected int currentNumberOfCameras;
        protected int currentStripeWidthPerCamera;
        protected int currentCameraSensorHeightOfStripeCameras;
        protected int currentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines;
        protected int currentTraversingCameraImageWidth;
        protected int currentTraversingCameraImageHeight;

        #endregion

        #endregion

        #region ctor's

        /// <summary>
        /// ctor deprecated
        /// </summary>
        [Obsolete("Wrong usage in many cases is detected, i.e. create new memory buffers without disposing old buffers. Currently uses some internal fixes. It the next release this method will be protected or private.", false)]
        public tsMemory()
        {
        }

        /// <summary>
        /// normal ctor
        /// </summary>
        public tsMemory(int aWidth, int aHeight, int aNumberOfStripeCamerasExpected, int aStripeWidthPerCamera, int aCameraSensorHeightOfStripeCameras, int maxDistanceBetweenTraversingCameraImages_StripeCameraLines, int traversingCameraImagesLength, int traversingCameraImageWidth, int traversingCameraImageHeight)
        {
            // Any non-negative traversing image count makes this first call allocate, because
            // CurrentTraversingCameraImagesLength reports -1 while no arrays exist.
            CreateBuffers(aWidth, aHeight, aNumberOfStripeCamerasExpected, aStripeWidthPerCamera, aCameraSensorHeightOfStripeCameras, maxDistanceBetweenTraversingCameraImages_StripeCameraLines, traversingCameraImagesLength, traversingCameraImageWidth, traversingCameraImageHeight);
        }

        #endregion

        #region dtor

        /// <summary>
        /// The Dispose method frees the resources acquired by this object. It gives its parameter the value true, 
        /// since it is called by the user and not by the garbage collector. The call to GC.SuppressFinalize ensures 
        /// that the finalizer does not run again for this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called from Dispose(true) and from CreateBuffers before reallocation, so each allocation
        /// in InternalCreateBuffers needs a matching SafeDispose here or the old native memory
        /// stays allocated after a rebuild.
        /// </summary>
        protected virtual void DestroyBuffers()
        {
            // normal images...
            AuxiliaryFunctions.Termination.SafeDispose(ref mReference);
            AuxiliaryFunctions.Termination.SafeDispose(ref mSnapshot);
            AuxiliaryFunctions.Termination.SafeDispose(ref mReferenceClone);
            AuxiliaryFunctions.Termination.SafeDispose(ref mReferenceCloneCopy);
            AuxiliaryFunctions.Termination.SafeDispose(ref mReferenceWithoutExtraLines);
            AuxiliaryFunctions.Termination.SafeDispose(ref mReferenceImageSequence);
            AuxiliaryFunctions.Termination.SafeDispose(ref mCurrentLiveImageCopy);

            AuxiliaryFunctions.Termination.SafeDispose(ref StripedBitmapRingBuffer);

            // The arrays are null until the first build, for example after the parameterless
            // constructor, so they are checked before indexing; each element is passed by ref to
            // SafeDispose.
            if (WhiteBalanceBuffer != null)
            {
                for (int i = 0; i < WhiteBalanceBuffer.Length; i++)
                {
                    AuxiliaryFunctions.Termination.SafeDispose(ref WhiteBalanceBuffer[i]);
                }
            }

            if (WhiteBalanceShadowBuffer != null)
            {
                for (int i = 0; i < WhiteBalanceShadowBuffer.Length; i++)
                {
                    AuxiliaryFunctions.Termination.SafeDispose(ref WhiteBalanceShadowBuffer[i]);
                }
            }

            AuxiliaryFunctions.Termination.SafeDispose(ref mFeatureMapByte);
            AuxiliaryFunctions.Termination.SafeDispose(ref mFeatureMapByteShadow);
            AuxiliaryFunctions.Termination.SafeDispose(ref mFeatureMapDWord);
            AuxiliaryFunctions.Termination.SafeDispose(ref mFeatureMapDWordShadow);

            AuxiliaryFunctions.Termination.SafeDispose(ref mInspectionZones);
            AuxiliaryFunctions.Termination.SafeDispose(ref mInspectionZonesShadow);

            AuxiliaryFunctions.Termination.SafeDispose(ref mPrimaryInspectionZonesByte);
            AuxiliaryFunctions.Termination.SafeDispose(ref mPrimaryInspectionZonesByteShadow);

            AuxiliaryFunctions.Termination.SafeDispose(ref mSecondaryInspectionZonesByte);
            AuxiliaryFunctions.Termination.SafeDispose(ref mSecondaryInspectionZonesByteShadow);

            AuxiliaryFunctions.Termination.SafeDispose(ref mMatrixInspectionZonesByte);
            AuxiliaryFunctions.Termination.SafeDispose(ref mMatrixInspectionZonesByteShadow);

            AuxiliaryFunctions.Termination.SafeDispose(ref mLaneInfoByte);
            AuxiliaryFunctions.Termination.SafeDispose(ref mLaneInfoByteShadow);

            AuxiliaryFunctions.Termination.SafeDispose(ref mZonePixelMap);
            AuxiliaryFunctions.Termination.SafeDispose(ref mZoneDataTempBuffer1);

            AuxiliaryFunctions.Termination.SafeDispose(ref mZoneEditingContourByteBuffer);
            AuxiliaryFunctions.Termination.SafeDispose(ref mZoneEditingExtractedLabelByteBuffer);
            AuxiliaryFunctions.Termination.SafeDispose(ref mZoneEditingEdgesByteBuffer);
            AuxiliaryFunctions.Termination.SafeDispose(ref mZoneEditingMagicWandByteBuffer);
            AuxiliaryFunctions.Termination.SafeDispose(ref mZoneEditingMagicWandPostProcessingByteBuffer);
            AuxiliaryFunctions.Termination.SafeDispose(ref mZoneEditingMagicWandFloodBoundsByteBuffer);

            AuxiliaryFunctions.Termination.SafeDispose(ref mMinRefGrRGBTmp);
            AuxiliaryFunctions.Termination.SafeDispose(ref mRollMapDefectReferenceBuffer);
            AuxiliaryFunctions.Termination.SafeDispose(ref mRollMapDefectReferenceWithMaskBuffer);
            AuxiliaryFunctions.Termination.SafeDispose(ref mRollMapDefectImageBuffer);
            AuxiliaryFunctions.Termination.SafeDispose(ref mRollMapDefectMaskBuffer);

            // Reads the license flag again rather than checking the field, so disposal matches
            // allocation only while the flag has the same value it had when InternalCreateBuffers
            // ran.
            if (tsProductionLicense.IsQLinkRewinder)
            {
                AuxiliaryFunctions.Termination.SafeDispose(ref mRewinderBuffers);
            }

            AuxiliaryFunctions.Termination.SafeDispose(ref mMaxRefGrRGBTmp);
            AuxiliaryFunctions.Termination.SafeDispose(ref mAvgRefGrRGB);
            AuxiliaryFunctions.Termination.SafeDispose(ref mMinRefGrRGB);
            AuxiliaryFunctions.Termination.SafeDispose(ref mMaxRefGrRGB);

            AuxiliaryFunctions.Termination.SafeDispose(ref mAvgRefGrRGBShadow);
            AuxiliaryFunctions.Termination.SafeDispose(ref mMinRefGrRGBShadow);
            AuxiliaryFunctions.Termination.SafeDispose(ref mMaxRefGrRGBShadow);

            AuxiliaryFunctions.Termination.SafeDispose(ref mAvgLiveGrRGB);
            AuxiliaryFunctions.Termination.SafeDispose(ref mMinLiveGrRGB);
            AuxiliaryFunctions.Termination.SafeDispose(ref mMaxLiveGrRGB);

            AuxiliaryFunctions.Termination.SafeDispose(ref mMinLiveGrRGBTmp);
            AuxiliaryFunctions.Termination.SafeDispose(ref mMaxLiveGrRGBTmp);

            AuxiliaryFunctions.Termination.SafeDispose(ref mBufferTmp1);

            AuxiliaryFunctions.Termination.SafeDispose(ref mDefect);
            AuxiliaryFunctions.Termination.SafeDispose(ref mDefectPrepared);
            AuxiliaryFunctions.Termination.SafeDispose(ref mDefectResult);
            AuxiliaryFunctions.Termination.SafeDispose(ref mDefectResultZoom);

            // _Traversing buffers...

            AuxiliaryFunctions.Termination.SafeDispose(ref TraversingCameraMasterStripeSyncLedsOffImage);
            AuxiliaryFunctions.Termination.SafeDispose(ref TraversingCameraMasterStripeSyncLedsOnImage);

            // Locks are released before the images they guard; a ReaderWriterLockSlim that any
            // thread still holds throws when disposed.
            if (TraversingCameraImageReaderWriterLockSlims != null)
            {
                for (int i = 0; i < TraversingCameraImageReaderWriterLockSlims.Length; i++)
                {
                    AuxiliaryFunctions.Termination.SafeDispose(ref TraversingCameraImageReaderWriterLockSlims[i]);
                }
            }

            if (TraversingCameraImages != null)
            {
                for (int i = 0; i < TraversingCameraImages.Length; i++)
                {
                    AuxiliaryFunctions.Termination.SafeDispose(ref TraversingCameraImages[i]);
                }
            }

            AuxiliaryFunctions.Termination.SafeDispose(ref TraversingCameraReferenceImage);
        }

        /// <summary>
        /// Only the disposing path frees buffers; with false, as the finalizer passes, nothing is
        /// released here. A subclass overriding DestroyBuffers covers both the rebuild and the
        /// dispose paths.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DestroyBuffers();
            }
        }

        /// <summary>
        /// Runs only when Dispose was not called, and passes false, so it frees no buffers itself.
        /// </summary>
        ~tsMemory()
        {
            Dispose(false);
        }

        #endregion

        #region internal helper functions

        #region public helper functions

        #region properties

        public int CurrentWidth
        {
            get
            {
                return currentWidth;
            }
        }

        public int CurrentHeight
        {
            get
            {
                return currentHeight;
            }
        }

        public int CurrentNumberOfCameras
        {
            get
            {
                return currentNumberOfCameras;
            }
        }

        public int CurrentStripeWidthPerCamera
        {
            get
            {
                return currentStripeWidthPerCamera;
            }
        }

        public int CurrentCameraSensorHeightOfStripeCameras
        {
            get
            {
                return currentCameraSensorHeightOfStripeCameras;
            }
        }

        public int CurrentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines
        {
            get
            {
                return currentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines;
            }
        }

        /// <summary>
        /// Derived from the array rather than a stored field; the -1 before the first build is what
        /// makes the != check in CreateBuffers true on its first call.
        /// </summary>
        public int CurrentTraversingCameraImagesLength
        {
            get
            {
                if (TraversingCameraImages != null)
                {
                    return TraversingCameraImages.Length;
                }

                return -1;
            }
        }

        public int CurrentTraversingCameraImageWidth
        {
            get
            {
                return currentTraversingCameraImageWidth;
            }
        }

        public int CurrentTraversingCameraImageHeight
        {
            get
            {
                return currentTraversingCameraImageHeight;
            }
        }

        #endregion

        /// <summary>
        /// CreateBuffers deprecated
        /// </summary>
        [Obsolete("Wrong usage in many cases is detected, i.e. create new memory buffers without disposing old buffers. Currently uses some internal fixes. It the next release this method will be protected or private.", false)]
        public void CreateBuffers(int aWidth, int aHeight, int aNumberOfStripeCamerasExpected, int aStripeWidthPerCamera, int aCameraSensorHeightOfStripeCameras, int maxDistanceBetweenTraversingCameraImages_StripeCameraLines, int traversingCameraImagesLength, int traversingCameraImageWidth, int traversingCameraImageHeight)
        {
            // This condition makes sure base values are never decreasing, so if the memory has already been created once we don't recreate the image
            // if the provided values are smaller, but we update them if the provided values are bigger...
            if (currentWidth < aWidth ||
               currentHeight < aHeight ||
               currentNumberOfCameras < aNumberOfStripeCamerasExpected ||
               currentStripeWidthPerCamera < aStripeWidthPerCamera ||
               currentCameraSensorHeightOfStripeCameras < aCameraSensorHeightOfStripeCameras ||
               currentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines < maxDistanceBetweenTraversingCameraImages_StripeCameraLines ||
               CurrentTraversingCameraImagesLength != traversingCameraImagesLength ||
               currentTraversingCameraImageWidth != traversingCameraImageWidth ||
               currentTraversingCameraImageHeight != traversingCameraImageHeight)
            {
                // Old buffers are freed before any dimension changes, so the whole set is
                // reallocated even when only one value grew.
                DestroyBuffers();

                // Each main dimension keeps the larger of old and new: current 2048×1000 with a
                // request for 1024×1200 rebuilds at 2048×1200, and a later request for 1024×800
                // with unchanged traversing settings matches no condition and changes nothing.
                currentWidth = (currentWidth < aWidth) ? aWidth : currentWidth;
                currentHeight = (currentHeight < aHeight) ? aHeight : currentHeight;
                currentNumberOfCameras = (currentNumberOfCameras < aNumberOfStripeCamerasExpected) ? aNumberOfStripeCamerasExpected : currentNumberOfCameras;
                currentStripeWidthPerCamera = (currentStripeWidthPerCamera < aStripeWidthPerCamera) ? aStripeWidthPerCamera : currentStripeWidthPerCamera;
                currentCameraSensorHeightOfStripeCameras = (currentCameraSensorHeightOfStripeCameras < aCameraSensorHeightOfStripeCameras) ? aCameraSensorHeightOfStripeCameras : currentCameraSensorHeightOfStripeCameras;

                if (currentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines < maxDistanceBetweenTraversingCameraImages_StripeCameraLines)
                {
                    currentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines = maxDistanceBetweenTraversingCameraImages_StripeCameraLines;
                }

                // Traversing image width and height are compared with != above and copied as
                // given, so they can shrink; the traversing image count likewise follows the
                // argument through the array length.
                currentTraversingCameraImageWidth = traversingCameraImageWidth;
                currentTraversingCameraImageHeight = traversingCameraImageHeight;

                // Passes the grown dimensions, not the raw arguments, so a smaller request still
                // gets buffers of the larger size.
                InternalCreateBuffers(currentWidth, currentHeight, currentNumberOfCameras, currentStripeWidthPerCamera, currentCameraSensorHeightOfStripeCameras, currentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines, traversingCameraImagesLength, traversingCameraImageWidth, traversingCameraImageHeight);
            }
        }

        #endregion

        #region protected helper functions

        /// <summary>
        /// Assigns each field a new buffer without disposing the previous one, so it must run after
        /// DestroyBuffers, as CreateBuffers arranges. Subclass overrides receive the grown
        /// dimensions.
        /// </summary>
        protected virtual void InternalCreateBuffers(int aWidth, int aHeight, int aNumberOfCameras, int aStripeWidthPerCamera, int aCameraSensorHeightOfStripeCameras, int maxDistanceBetweenTraversingCameraImages_StripeCameraLines, int traversingCameraImagesLength, int traversingCameraImageWidth, int traversingCameraImageHeight)
        {
            ///////////////////////////////////////////////// normal live and inspection (native reference implementation) buffers...

            mReference = new Native.ExclusiveNativeBuffer(0, aWidth, (GD.SystemSettings.RepeatsInReferenceImage * aHeight) + 102);
            // mReference has to be created first because mSnapshot and mReferenceClone come from
            // it through CloneEmpty.
            mSnapshot = mReference.CloneEmpty();

            mReferenceClone = mReference.CloneEmpty();
            mReferenceCloneCopy = new Native.ExclusiveNativeBuffer(0, aWidth, (GD.SystemSettings.RepeatsInReferenceImage * aHeight) + 102);
            mReferenceWithoutExtraLines = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight);
            mReferenceImageSequence = new Native.ExclusiveNativeBuffer(0, aWidth, maxDistanceBetweenTraversingCameraImages_StripeCameraLines);
            mCurrentLiveImageCopy = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight + 102);

            StripedBitmapRingBuffer = new Native.ExclusiveNativeBuffer(-1, aWidth, 0x20000);

            // Enumerable.Range over aNumberOfCameras builds one buffer per camera; zero cameras
            // gives empty arrays, and a negative count throws ArgumentOutOfRangeException.
            WhiteBalanceBuffer = Enumerable.Range(0, aNumberOfCameras).Select(i => new Native.ExclusiveNativeBuffer(0, aStripeWidthPerCamera, aCameraSensorHeightOfStripeCameras)).ToArray();
            WhiteBalanceShadowBuffer = Enumerable.Range(0, aNumberOfCameras).Select(i => new Native.ExclusiveNativeBuffer(0, aStripeWidthPerCamera, aCameraSensorHeightOfStripeCameras)).ToArray();

            mFeatureMapByte = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight + 102);
            mFeatureMapByteShadow = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight + 102);
            mFeatureMapDWord = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight + 102);
            mFeatureMapDWordShadow = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight + 102);

            // The four roll-map buffers have the feature-map size, width × (height + 102).
            mRollMapDefectReferenceBuffer = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight + 102);
            mRollMapDefectReferenceWithMaskBuffer = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight + 102);
            mRollMapDefectImageBuffer = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight + 102);
            mRollMapDefectMaskBuffer = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight + 102);

            if (tsProductionLicense.IsQLinkRewinder)
            {
                mRewinderBuffers = new RewinderImageBuffer(aWidth, aHeight);
            }

            // The zone and lane buffers and their Shadow copies are exactly width × height.
            mInspectionZones = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight);
            mInspectionZonesShadow = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight);

            mPrimaryInspectionZonesByte = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight);
            mPrimaryInspectionZonesByteShadow = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight);

            mSecondaryInspectionZonesByte = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight);
            mSecondaryInspectionZonesByteShadow = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight);

            mMatrixInspectionZonesByte = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight);
            mMatrixInspectionZonesByteShadow = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight);

            mLaneInfoByte = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight);
            mLaneInfoByteShadow = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight);

            // Integer division drops the remainder: width 2050 gives 512 columns.
            var widthDiv4 = aWidth / 4;
            mZonePixelMap = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight);
            mZoneDataTempBuffer1 = new Native.ExclusiveNativeBuffer(0, widthDiv4, aHeight);

            mZoneEditingContourByteBuffer = new Native.ExclusiveNativeBuffer(0, widthDiv4, aHeight);
            mZoneEditingExtractedLabelByteBuffer = new Native.ExclusiveNativeBuffer(0, widthDiv4, aHeight);
            mZoneEditingEdgesByteBuffer = new Native.ExclusiveNativeBuffer(0, widthDiv4, aHeight);
            mZoneEditingMagicWandByteBuffer = new Native.ExclusiveNativeBuffer(0, widthDiv4, aHeight);
            mZoneEditingMagicWandPostProcessingByteBuffer = new Native.ExclusiveNativeBuffer(0, widthDiv4, aHeight);
            mZoneEditingMagicWandFloodBoundsByteBuffer = new Native.ExclusiveNativeBuffer(0, widthDiv4, aHeight);

            mAvgRefGrRGB = new Native.ExclusiveNativeBufferGrRGBTuple(0, aWidth, aHeight);
            mMinRefGrRGB = new Native.ExclusiveNativeBufferGrRGBTuple(0, aWidth, aHeight);
            mMaxRefGrRGB = new Native.ExclusiveNativeBufferGrRGBTuple(0, aWidth, aHeight);

            mAvgRefGrRGBShadow = new Native.ExclusiveNativeBufferGrRGBTuple(0, aWidth, aHeight);
            mMinRefGrRGBShadow = new Native.ExclusiveNativeBufferGrRGBTuple(0, aWidth, aHeight);
            mMaxRefGrRGBShadow = new Native.ExclusiveNativeBufferGrRGBTuple(0, aWidth, aHeight);

            mMinRefGrRGBTmp = new Native.ExclusiveNativeBufferGrRGBTuple(0, aWidth, aHeight);
            mMaxRefGrRGBTmp = new Native.ExclusiveNativeBufferGrRGBTuple(0, aWidth, aHeight);

            mAvgLiveGrRGB = new Native.ExclusiveNativeBufferGrRGBTuple(0, aWidth, aHeight);
            mMinLiveGrRGB = new Native.ExclusiveNativeBufferGrRGBTuple(0, aWidth, aHeight);
            mMaxLiveGrRGB = new Native.ExclusiveNativeBufferGrRGBTuple(0, aWidth, aHeight);

            mMinLiveGrRGBTmp = new Native.ExclusiveNativeBufferGrRGBTuple(0, aWidth, aHeight);
            mMaxLiveGrRGBTmp = new Native.ExclusiveNativeBufferGrRGBTuple(0, aWidth, aHeight);

            mBufferTmp1 = new Native.ExclusiveNativeBufferRGBTuple(0, aWidth, aHeight);

            mDefect = new Native.ExclusiveNativeBufferRGBTuple(0, aWidth, aHeight);
            mDefectPrepared = new Native.ExclusiveNativeBufferRGBTuple(0, aWidth, aHeight);
            mDefectResult = new Native.ExclusiveNativeBufferGrRGBTuple(0, aWidth, aHeight);
            mDefectResultZoom = new Native.ExclusiveNativeBuffer(0, aWidth, 6 * aHeight + aHeight);

            ///////////////////////////////////////////////// _Traversing buffers...

            TraversingCameraMasterStripeSyncLedsOffImage = new Native.ExclusiveNativeBuffer(0, aStripeWidthPerCamera, aHeight);
            TraversingCameraMasterStripeSyncLedsOnImage = new Native.ExclusiveNativeBuffer(0, aStripeWidthPerCamera, aHeight);
            // Locks and images come from the same count, so index i of each refers to the same
            // traversing image; a negative count throws.
            TraversingCameraImageReaderWriterLockSlims = Enumerable.Range(0, traversingCameraImagesLength).Select(i => new ReaderWriterLockSlim()).ToArray();

            TraversingCameraImages = Enumerable.Range(0, traversingCameraImagesLength).Select(i => new Native.ExclusiveNativeBuffer(0, traversingCameraImageWidth, traversingCameraImageHeight)).ToArray();

            TraversingCameraReferenceImage = new Native.ExclusiveNativeBuffer(0, traversingCameraImageWidth, traversingCameraImageHeight);
        }

        #endregion

        #endregion
    }
}
