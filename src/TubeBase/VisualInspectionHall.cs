/*
 * Moves defect and reference image data between native pixel buffers, raw file handles and
 * recorded entry data. Writing sends a locked ExclusiveNativeBuffer to a file handle row by row.
 * It can also pack one defect record (22-byte header, 4-byte RLE blocks, 3-byte BGR live pixels)
 * into a caller-supplied working area and write it in one call. Reading parses a header into a
 * shared static Blob and rebuilds the blob image into a buffer. The EntryData extensions copy the
 * reference image or clear the buffer, then visit each stored blob through GotoAndReadBlobHeader
 * and paint its visual data shifted by RegX/RegY.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;
using TubeInterop;
using TubeRecorder.DefectFile;
using static TubeRecorder.DefectFile.nqDefectFile;

namespace TubeBase
{
	/// <summary>
	/// Extension methods on ExclusiveNativeBuffer and EntryData. Where this class touches MemoryPtr
	/// directly, it brackets the access with Lock and Unlock. Each EntryData-only overload
	/// allocates a buffer of ReferenceWidth by ReferenceHeight, and each two-argument overload
	/// fills a buffer the caller supplies.
	/// </summary>
	public static class nqExclusiveNativeBufferFileExtension
	{
        #region defines, enums, consts, structs

        /// <summary>
        /// C runtime memcpy, used to copy one reference row at a time;
        /// SuppressUnmanagedCodeSecurity skips the per-call security stack walk.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
	    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "memcpy")]
        private static extern IntPtr MemCpy(IntPtr pDest, IntPtr pSrc, UInt64 length);

        /// <summary>
        /// Clears a whole allocation, Stride times Height bytes, before masks are painted into it.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("Kernel32.dll", EntryPoint = "RtlZeroMemory")]
        private static extern void ZeroMemory(IntPtr Destination, int Length);

        #endregion defines, enums, consts, structs
        #region static member

        /// <summary>
        /// Scratch header shared by every ReadSingleDefectFromStream call; each call overwrites
        /// what the previous one parsed, so its values hold only until the next read.
        /// </summary>
        private static EntryData.Blob defectBlob = new EntryData.Blob(null);

        #endregion static member
	    #region public members

	    /// <summary>
	    /// Writes only the in-use pixels of the buffer to the raw file handle, one WriteFile per
	    /// row, and throws if any write fails or the total byte count falls short.
	    /// </summary>
	    public static void WriteToStream(this Native.ExclusiveNativeBuffer buffer, SafeFileHandle fileHandle)
	    {
	        IntPtr fileHandleIntPtr = fileHandle.DangerousGetHandle();

	        var refAdded = fileHandleIntPtr != IntPtr.Zero;
	        // Adds a reference so the handle cannot be closed and reused while native WriteFile
	        // holds the raw value; balanced by DangerousRelease after the loop.
	        fileHandle.DangerousAddRef(ref refAdded);

            buffer.Lock();
	        IntPtr memoryPtr = buffer.MemoryPtr;
	        // Expected total excludes stride padding: 480 rows × 640 columns × 3 bytes = 921,600
	        // bytes, compared after the loop with the sum of the per-row counts.
	        uint numberOfBytesToWrite = (uint)(buffer.RowsInUse * buffer.ColumnsInUse * buffer.BytesPerPixel);
	        uint numberOfBytesWritten = 0;
	        // Bytes of real pixels per row, while the source pointer advances by Stride, so row
	        // padding is never written: with 640 columns, 3 bytes per pixel and a stride of 1,924,
	        // each call writes 1,920 bytes.
	        uint rowPitch = (uint)(buffer.ColumnsInUse * buffer.BytesPerPixel);
	        bool success = true;
	        // The loop stops at the first failed WriteFile; the failure branch below then throws
	        // before the byte count is compared.
	        for (int row = 0; row < buffer.RowsInUse && success; row++)
	        {
	            uint rowBytesWritten;
	            success = Kernel32.WriteFile(fileHandleIntPtr, memoryPtr + row * buffer.Stride, rowPitch, out rowBytesWritten, IntPtr.Zero);
	            numberOfBytesWritten += rowBytesWritten;
	        }
	        // Unlock and release happen before the checks, so neither the buffer lock nor the
	        // handle reference is left held when an exception is thrown.
	        buffer.Unlock();
	        fileHandle.DangerousRelease();
	        if (!success)
	        {
	            var errorMessage= Kernel32.GetWinIoErrorMessage();
	            throw new Exception($"Kernel32.WriteFile: Error write to file stream! Message is {errorMessage}");
	        }
	        // Catches writes that report success yet transfer fewer bytes than requested.
	        if (numberOfBytesToWrite != numberOfBytesWritten)
	        {
	            var errorMessage = Kernel32.GetWinIoErrorMessage();
                throw new Exception($"Kernel32.WriteFile: Not all bytes are written to file stream! Message is {errorMessage}");
	        }
	    }

        /// <summary>
        /// Serialises only the 22-byte defect header into workingArea and writes it to the raw
        /// handle, with no pixel data after it. The layout is 2 bytes of flags, three 4-byte counts
        /// (defect pixels, RLE blocks, live pixels), then the four blob coordinates.
        /// </summary>
        public static unsafe void WriteSingleDefectInfoToStream(IntPtr fileStream, IntPtr workingArea, nqDefectBlobFlags defectFlags,
            int blobLeft, int blobTop, int blobRight, int blobBottom,
            int numberOfDefectPixels, int numberOfLivePixels, int numberOfDefectRleBlocks)
        {
            // write defect information
            ushort* pus = (ushort*)workingArea;
            *pus++ = (ushort)defectFlags;
            int* pi = (int*)pus;
            *pi++ = numberOfDefectPixels;
            *pi++ = numberOfDefectRleBlocks;
            *pi++ = numberOfLivePixels;
            // Coordinates are stored with int writes, but the pointer advances by only 2 bytes.
            // Each following write therefore overwrites the upper half of the previous one,
            // leaving the low 16 bits of each coordinate at offsets 14, 16, 18 and 20 on
            // little-endian hardware. The last write spills into bytes 22-23, so workingArea must
            // hold at least 24 bytes.
            ushort* pus2 = (ushort*)pi;
            *(int*)(pus2++) = blobLeft;
            *(int*)(pus2++) = blobTop;
            *(int*)(pus2++) = blobRight;
            *(int*)(pus2++) = blobBottom;

            // 2 + 3×4 + 4×2 = 22 bytes; the spilled upper half of Bottom is not sent.
            uint numberOfBytesToWrite = 22;
            uint numberOfBytesWritten;
            Kernel32.WriteFile(fileStream, workingArea, numberOfBytesToWrite, out numberOfBytesWritten, IntPtr.Zero);
        }

        /// <summary>
        /// Builds the same 22-byte header as WriteSingleDefectInfoToStream, appends the RLE block
        /// data and the BGR live pixels in the same working area, and writes the whole record with
        /// a single WriteFile call. workingArea must hold the full record and at least 24 bytes.
        /// </summary>
        public static unsafe void WriteSingleDefectToStream(IntPtr fileStream, IntPtr workingArea, nqDefectBlobFlags defectFlags,
            int blobLeft, int blobTop, int blobRight, int blobBottom,
            int numberOfDefectPixels, int numberOfLivePixels, int numberOfDefectRleBlocks,
            IntPtr defectPixelsRleData, IntPtr livePixelsBgrData)
        {
            uint numberOfBytesWritten;

            // write defect information
            ushort* pus = (ushort*)workingArea;
            *pus++ = (ushort)defectFlags;
            int* pi = (int*)pus;
            *pi++ = numberOfDefectPixels;
            *pi++ = numberOfDefectRleBlocks;
            *pi++ = numberOfLivePixels;
            ushort* pus2 = (ushort*)pi;
            *(int*)(pus2++) = blobLeft;
            *(int*)(pus2++) = blobTop;
            *(int*)(pus2++) = blobRight;
            *(int*)(pus2++) = blobBottom;

            int numberOfBytesToWrite = 22;
            // defect pixel information
            Native.ExclusiveNativeBuffer.CopyMemory(workingArea + numberOfBytesToWrite, defectPixelsRleData, numberOfDefectRleBlocks*4);
            numberOfBytesToWrite += numberOfDefectRleBlocks * 4;
            // live pixel information
            Native.ExclusiveNativeBuffer.CopyMemory(workingArea + numberOfBytesToWrite, livePixelsBgrData, numberOfLivePixels * 3);
            // Example: 5 RLE blocks and 10 live pixels give 22 + 20 + 30 = 72 bytes in one write.
            numberOfBytesToWrite += numberOfLivePixels * 3;

            Kernel32.WriteFile(fileStream, workingArea, (uint)numberOfBytesToWrite, out numberOfBytesWritten, IntPtr.Zero);
        }

	    /// <summary>
	    /// Reads HeaderSize bytes from the handle into workingArea and lets the Blob parse them,
	    /// leaving the file position at the start of that blob's visual data.
	    /// </summary>
	    public static void ReadSingleDefectInfoFromStream(int fileStream, IntPtr workingArea, EntryData.Blob defectBlob)
	    {
	        uint numberOfBytesRead;
	        var numberOfBytesToRead = (uint)defectBlob.HeaderSize;
	        Kernel32.ReadFile(fileStream, workingArea, numberOfBytesToRead, out numberOfBytesRead, IntPtr.Zero);

            defectBlob.ReadBlobHeader(workingArea);
	    }

        /// <summary>
        /// Reads one complete defect record, the header then VisualDataLength bytes, and rebuilds
        /// its BGR image at the buffer origin. clear zeroes the buffer first so pixels outside the
        /// blob do not keep earlier content. setRowsAndColumns then shrinks the in-use area to the
        /// blob size.
        /// </summary>
        public static void ReadSingleDefectFromStream(this Native.ExclusiveNativeBuffer buffer, int fileStream, IntPtr workingArea, 
            bool setRowsAndColumns = true, bool clear = false)
        {
            ReadSingleDefectInfoFromStream(fileStream, workingArea, defectBlob);
            uint numberOfBytesRead;
            // Reuses workingArea and overwrites the header bytes; after this the header values
            // survive only in defectBlob.
            Kernel32.ReadFile(fileStream, workingArea, (uint)defectBlob.VisualDataLength, out numberOfBytesRead, IntPtr.Zero);

            int blobWidth = defectBlob.Width;
            int blobHeight = defectBlob.Height;

            if (clear)
            {
                buffer.Fill(0);
            }
            // Origin 0,0 and registration 0,0 put the blob's top-left at the buffer's top-left
            // regardless of its recorded Left and Top.
            buffer.ReconstructBgrDefectStream(workingArea, 0, 0, blobWidth, blobHeight, defectBlob.NumberOfRleBlocks, 0, 0);
            if (setRowsAndColumns)
            {
                buffer.ColumnsInUse = blobWidth;
                buffer.RowsInUse = blobHeight;
            }
        }

	    /// <summary>
	    /// Allocates a reference-sized buffer and copies only the reference image into it, with no
	    /// defect overlay.
	    /// </summary>
	    public static Native.ExclusiveNativeBuffer AsReferenceEntryToBuffer(this EntryData currentSelectedEntryData)
	    {
            Native.ExclusiveNativeBuffer defectBuffer = new Native.ExclusiveNativeBuffer(0, (int)currentSelectedEntryData.ReferenceWidth, (int)currentSelectedEntryData.ReferenceHeight, false);
            AsReferenceImageToBuffer(defectBuffer, currentSelectedEntryData);

            return defectBuffer;
	    }

	    /// <summary>
	    /// Argument-swapping wrapper that writes the byte mask into an existing buffer, clearing
	    /// its previous content first.
	    /// </summary>
	    public static void AsDefectMaskToByteBuffer(this EntryData aEntryData, Native.ExclusiveNativeBuffer aBuffer)
	    {
	        AsDefectMaskToByteBuffer(aBuffer, aEntryData);
	    }

        public static Native.ExclusiveNativeBuffer AsDefectMaskToByteBuffer(this EntryData aEntryData)
        {
            var aBuffer = new Native.ExclusiveNativeBuffer(0, (int)aEntryData.ReferenceWidth, (int)aEntryData.ReferenceHeight, false);
	        AsDefectMaskToByteBuffer(aBuffer, aEntryData);
            return aBuffer;
        }

        /// <summary>
        /// Mask gray for a blob: 254 for head defects, 253 for tail defects, 255 otherwise; a blob
        /// carrying both flags gets 254 because head is tested first.
        /// </summary>
        private static byte GetDefectMaskGrayValue(EntryData.Blob blob)
        {
            if (blob.DefectFlags.HasFlag(nqDefectBlobFlags.NQ_DBFLAGS_IS_HEAD_DEFECT))
                return 254;
            if (blob.DefectFlags.HasFlag(nqDefectBlobFlags.NQ_DBFLAGS_IS_TAIL_DEFECT))
                return 253;
            return 255;
        }

        /// <summary>
        /// Builds an 8-bit defect mask over the reference area. Unless keepPixel is set, the whole
        /// allocation is zeroed first; then each blob's RLE data is painted with its gray value and
        /// registration offset. Alongside, blob rectangles are gathered into groups that
        /// nqVisualDefectEnhancement draws into the same buffer.
        /// </summary>
        public static void AsDefectMaskToByteBuffer(Native.ExclusiveNativeBuffer refBuffer, EntryData aEntryData, bool keepPixel = false)
	    {
	        refBuffer.RowsInUse = (int) aEntryData.ReferenceRowsInUse;
	        refBuffer.ColumnsInUse = (int) aEntryData.ReferenceColumnsInUse;

	        if (!keepPixel)
	        {
	            refBuffer.Lock();
	            // Clears Stride × Height, the full allocation, so rows beyond RowsInUse are zero
	            // as well.
	            ZeroMemory(refBuffer.MemoryPtr, refBuffer.Stride*refBuffer.Height);
	            refBuffer.Unlock();
	        }

	        uint numberOfDefects = aEntryData.NumberOfStoredBlobs;
	        // Starts at 255 and drops by one for each matched flag while the zone-colour setting
	        // is on: a head blob then a tail blob draw with 255 and 254, and the final draw uses
	        // 253 if no blob carries flag value 32.
	        byte refBufferForegroundPixelValue = 255;
	        nqVisualDefectEnhancement rectangles = new nqVisualDefectEnhancement();
	        // Search state: the head flag first, the tail flag after a head blob, and flag value
	        // 32 after a tail blob.
	        var blobFlagToLookFor = nqDefectBlobFlags.NQ_DBFLAGS_IS_HEAD_DEFECT;
	        // While true, each blob's rectangle joins the current group. It turns false once
	        // AddBlobBoundsAndCheckIfFurtherBoundsToBeConsidered reports that no further bounds
	        // are needed, and turns true again at the next matching flag.
	        var lookForFirstheadOrTailCompletion = true;
	        for (uint blobIdx = 0; blobIdx < numberOfDefects; blobIdx++)
	        {
                aEntryData.GotoAndReadBlobHeader(blobIdx);
	            EntryData.Blob blob = aEntryData.CurrentBlob;

	            // Blob Right and Bottom are inclusive, hence +1: Left 10 and Right 14 give a width
	            // of 5.
	            Rectangle blobRect = Rectangle.FromLTRB((int)blob.Left, (int)blob.Top, blob.Right + 1, blob.Bottom + 1);
                refBuffer.ReconstructByteMaskDefectStream(blob.VisualDataStream, blobRect.Left, blobRect.Top, blobRect.Width, blobRect.Height, 
                    blob.NumberOfRleBlocks, aEntryData.RegX, aEntryData.RegY, GetDefectMaskGrayValue(blob));
                // The rectangle is shifted into buffer coordinates only after reconstruction,
                // which applies RegX/RegY itself.
                blobRect.Offset(aEntryData.RegX, aEntryData.RegY);

                // A matching blob closes the previous group: that group is drawn before this
                // blob's bounds are added below.
                if (blob.DefectFlags.HasFlag(blobFlagToLookFor))
                {
                    lookForFirstheadOrTailCompletion = true;

                    blobFlagToLookFor = blobFlagToLookFor == nqDefectBlobFlags.NQ_DBFLAGS_IS_HEAD_DEFECT
                        ? nqDefectBlobFlags.NQ_DBFLAGS_IS_TAIL_DEFECT
                        : (nqDefectBlobFlags)32;
                    // Without this setting nothing is drawn inside the loop, and the single draw
                    // after it uses 255.
                    if (GD.SystemSettings.ZoneProcessingConfiguration.ShowBlobsInZoneColorsAfterSelectionOfRollmapDefect)
                    {
                        rectangles.EnhancedRectanglesToBuffer(refBuffer, refBufferForegroundPixelValue);
                        refBufferForegroundPixelValue--;
                    }
                }

                if (lookForFirstheadOrTailCompletion)
                {
                    lookForFirstheadOrTailCompletion = rectangles.AddBlobBoundsAndCheckIfFurtherBoundsToBeConsidered(blobRect);
                }
            }

	        // Draws the group still open at the end with the current foreground value.
	        rectangles.EnhancedRectanglesToBuffer(refBuffer, refBufferForegroundPixelValue);
	    }

        public static Native.ExclusiveNativeBuffer AsDefectMaskToBgraBuffer(this EntryData aEntryData)
        {
            var aBuffer = new Native.ExclusiveNativeBuffer(0, (int)aEntryData.ReferenceWidth, (int)aEntryData.ReferenceHeight, false);
            AsDefectMaskToBgraBuffer(aBuffer, aEntryData);
            return aBuffer;
        }

        public static void AsDefectMaskToBgraBuffer(this EntryData aEntryData, Native.ExclusiveNativeBuffer aBuffer)
        {
            AsDefectMaskToBgraBuffer(aBuffer, aEntryData);
        }

        /// <summary>
        /// Zeroes the full allocation and paints each blob as a BGRA mask at its Left/Top shifted
        /// by RegX/RegY; no per-flag gray value or rectangle grouping is applied here.
        /// </summary>
        private static void AsDefectMaskToBgraBuffer(Native.ExclusiveNativeBuffer refBuffer, EntryData aEntryData)
        {
            refBuffer.RowsInUse = (int) aEntryData.ReferenceRowsInUse;
            refBuffer.ColumnsInUse = (int) aEntryData.ReferenceColumnsInUse;

            refBuffer.Lock();
            ZeroMemory(refBuffer.MemoryPtr, refBuffer.Stride*refBuffer.Height);
            refBuffer.Unlock();

            uint numberOfDefects = aEntryData.NumberOfStoredBlobs;
            for (uint blobIdx = 0; blobIdx < numberOfDefects; blobIdx++)
            {
                aEntryData.GotoAndReadBlobHeader(blobIdx);
                refBuffer.ReconstructBgraMaskDefectStream(aEntryData.CurrentBlob.VisualDataStream, (int)aEntryData.CurrentBlob.Left, (int)aEntryData.CurrentBlob.Top, aEntryData.CurrentBlob.Width, aEntryData.CurrentBlob.Height, 
                    aEntryData.CurrentBlob.NumberOfRleBlocks, aEntryData.RegX, aEntryData.RegY);
            }
        }

        public static void AsDefectImageToBuffer(this EntryData aEntryData, Native.ExclusiveNativeBuffer aBuffer)
        {
            AsDefectImageToBuffer(aBuffer, aEntryData);
        }

        public static Native.ExclusiveNativeBuffer AsDefectImageToBuffer(this EntryData aEntryData)
        {
            var aBuffer = new Native.ExclusiveNativeBuffer(0, (int)aEntryData.ReferenceWidth, (int)aEntryData.ReferenceHeight, false);
            AsDefectImageToBuffer(aBuffer, aEntryData);
            return aBuffer;
        }

        /// <summary>
        /// Copies the reference image, then paints each stored blob's recorded BGR pixels over it
        /// at its position plus RegX/RegY.
        /// </summary>
        private static void AsDefectImageToBuffer(Native.ExclusiveNativeBuffer refBuffer, EntryData aEntryData)
        {
            AsReferenceImageToBuffer(refBuffer, aEntryData);

            uint numberOfDefects = aEntryData.NumberOfStoredBlobs;
            for (uint blobIdx = 0; blobIdx < numberOfDefects; blobIdx++)
            {
                aEntryData.GotoAndReadBlobHeader(blobIdx);
                refBuffer.ReconstructBgrDefectStream(aEntryData.CurrentBlob.VisualDataStream, (int)aEntryData.CurrentBlob.Left, (int)aEntryData.CurrentBlob.Top, aEntryData.CurrentBlob.Width, aEntryData.CurrentBlob.Height,
                    aEntryData.CurrentBlob.NumberOfRleBlocks, aEntryData.RegX, aEntryData.RegY);
            }
        }

        public static void AsReferenceImageToBuffer(this EntryData aEntryData, Native.ExclusiveNativeBuffer aBuffer)
        {
            AsReferenceImageToBuffer(aBuffer, aEntryData);
        }

        public static Native.ExclusiveNativeBuffer AsReferenceImageToBuffer(this EntryData aEntryData)
        {
            var aBuffer = new Native.ExclusiveNativeBuffer(0, (int)aEntryData.ReferenceWidth, (int)aEntryData.ReferenceHeight, false);
            AsReferenceImageToBuffer(aBuffer, aEntryData);
            return aBuffer;
        }

        /// <summary>
        /// Copies ReferenceRowsInUse rows from tightly packed reference data into the buffer. The
        /// source advances by ColumnsInUse × BytesPerPixel and the target by Stride, so 640 columns
        /// at 3 bytes step the source by 1,920. The buffer's BytesPerPixel must match the reference
        /// data's pixel size.
        /// </summary>
        private static void AsReferenceImageToBuffer(Native.ExclusiveNativeBuffer refBuffer, EntryData aEntryData)
        {
            refBuffer.RowsInUse = (int) aEntryData.ReferenceRowsInUse;
            refBuffer.ColumnsInUse = (int) aEntryData.ReferenceColumnsInUse;

            refBuffer.Lock();
            int pitch = refBuffer.ColumnsInUse * refBuffer.BytesPerPixel;
            int strideBuffer = refBuffer.Stride;
            IntPtr source = aEntryData.ReferenceDataPtr;
            IntPtr target = refBuffer.MemoryPtr;
            for (int i = 0; i < refBuffer.RowsInUse; i++)
            {
                MemCpy(target, source, (UInt64) pitch);
                source = source + pitch;
                target = target + strideBuffer;
            }
            refBuffer.Unlock();
        }

        public static void AsReferenceWithMaskImageToBuffer(this EntryData aEntryData, Native.ExclusiveNativeBuffer aBuffer)
        {
            AsReferenceWithMaskImageToBuffer(aBuffer, aEntryData);
        }

        public static Native.ExclusiveNativeBuffer AsReferenceWithMaskImageToBuffer(this EntryData aEntryData)
        {
            var aBuffer = new Native.ExclusiveNativeBuffer(0, (int)aEntryData.ReferenceWidth, (int)aEntryData.ReferenceHeight, false);
            AsReferenceWithMaskImageToBuffer(aBuffer, aEntryData);
            return aBuffer;
        }

        /// <summary>
        /// Reference image overlaid with the BGRA mask of every blob, so defects are marked on the
        /// reference rather than replaced by their recorded pixels.
        /// </summary>
        private static void AsReferenceWithMaskImageToBuffer(Native.ExclusiveNativeBuffer refBuffer, EntryData aEntryData)
        {
            AsReferenceImageToBuffer(refBuffer, aEntryData);

            uint numberOfDefects = aEntryData.NumberOfStoredBlobs;
            for (uint blobIdx = 0; blobIdx < numberOfDefects; blobIdx++)
            {
                aEntryData.GotoAndReadBlobHeader(blobIdx);
                refBuffer.ReconstructBgraMaskDefectStream(aEntryData.CurrentBlob.VisualDataStream, (int)aEntryData.CurrentBlob.Left, (int)aEntryData.CurrentBlob.Top, aEntryData.CurrentBlob.Width, aEntryData.CurrentBlob.Height, 
                    aEntryData.CurrentBlob.NumberOfRleBlocks, aEntryData.RegX, aEntryData.RegY);
            }
        }

        #endregion public members
    }
}
