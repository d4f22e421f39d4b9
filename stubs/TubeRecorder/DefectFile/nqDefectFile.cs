// Stand-in for the maker's TubeRecorder assembly: nqDefectFile, the defect file of a roll (reference and defect entries) with its entry, blob and lane readers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using TubeInterop;

namespace TubeRecorder.DefectFile
{
    /// <summary>
    /// A defect file: a file header, then entries numbered from 1. Each entry is a 64-byte entry header and its lane list,
    /// then its body:
    /// <list type="bullet">
    /// <item>a reference entry holds the reference image, ReferenceRowsInUse x ReferenceColumnsInUse pixels of BytesPerPixel bytes,
    /// as written by nqExclusiveNativeBufferFileExtension.WriteToStream;</item>
    /// <item>a defect entry holds its defect blobs, each as written by nqExclusiveNativeBufferFileExtension.WriteSingleDefectToStream
    /// (22-byte blob header, run blocks, BGR live pixels); it is shown on the reference entry written before it.</item>
    /// </list>
    /// The writing instance writes the headers (<see cref="BeginReferenceEntry"/>, <see cref="BeginDefectEntry"/>); the caller then
    /// streams the body into <see cref="FileHandle"/>. All numbers are little-endian.
    /// </summary>
    public class nqDefectFile : IDisposable
    {
        public enum nqDefectFileMode
        {
            fmReadWrite,
            fmReadOnlyFast,
        }

        private const uint FileMagic = 0x4644514E; // "NQDF"
        private const uint EntryMagic = 0x4544514E; // "NQDE"
        private const uint FileVersion = 1;
        private const int FileHeaderSize = 40;
        private const int EntryHeaderSize = 64;
        private const uint ReferenceEntryFlag = 1;

        private int mWriteHandle = Kernel32.HFILE_ERROR;
        private FileStream mReadStream;
        private ulong mEntriesWritten;
        private readonly List<long> mEntryOffsets = new List<long>();
        private long mIndexEnd = FileHeaderSize;
        private long mPosition = FileHeaderSize;
        private long mLastReferenceOffset = -1;

        /// <summary>Creates (or replaces) the file aFilePath/aFileName for writing; the reference size given here is only recorded in the file header.</summary>
        public nqDefectFile(int aMaxBlobsPerEntry, int aBytesPerPixel, string aFilePath, string aFileName,
            uint aMaxEntries, nqReferenceEntryPixelFormat aReferencePixelFormat, uint aNumberOfLanes, int aReferenceWidth, int aReferenceHeight)
        {
            FilePath = aFilePath;
            FileName = aFileName;
            Mode = nqDefectFileMode.fmReadWrite;
            MaxBlobsPerEntry = aMaxBlobsPerEntry;
            MaxEntries = aMaxEntries;
            ReferencePixelFormat = aReferencePixelFormat;
            BytesPerPixel = aBytesPerPixel;
            NumberOfLanes = aNumberOfLanes;
            mWriteHandle = Kernel32.OpenFile(FullName, out Kernel32.OFSTRUCT openStruct, Kernel32.OpenFileStyle.Create | Kernel32.OpenFileStyle.ReadWrite);
            if (mWriteHandle == Kernel32.HFILE_ERROR)
            {
                throw new IOException($"nqDefectFile: cannot create {FullName}: {Kernel32.GetWinIoErrorMessage()}");
            }
            FileHandle = new SafeFileHandle(new IntPtr(mWriteHandle), false);
            byte[] header = new byte[FileHeaderSize];
            uint[] fields = { FileMagic, FileVersion, (uint)aMaxBlobsPerEntry, (uint)aBytesPerPixel, aMaxEntries,
                (uint)aReferencePixelFormat, aNumberOfLanes, (uint)aReferenceWidth, (uint)aReferenceHeight };
            Buffer.BlockCopy(fields, 0, header, 0, fields.Length * 4);
            Write(header);
            CurrentEntry = new EntryData();
        }

        private nqDefectFile(nqDefectFile aWriter)
        {
            FilePath = aWriter.FilePath;
            FileName = aWriter.FileName;
            Mode = nqDefectFileMode.fmReadOnlyFast;
            MaxBlobsPerEntry = aWriter.MaxBlobsPerEntry;
            MaxEntries = aWriter.MaxEntries;
            ReferencePixelFormat = aWriter.ReferencePixelFormat;
            BytesPerPixel = aWriter.BytesPerPixel;
            NumberOfLanes = aWriter.NumberOfLanes;
            CurrentEntry = new EntryData();
        }

        public string FilePath { get; }

        public string FileName { get; }

        public string FullName => Path.Combine(FilePath, FileName);

        public nqDefectFileMode Mode { get; }

        public int MaxBlobsPerEntry { get; }

        /// <summary>Recorded in the file header.</summary>
        public uint MaxEntries { get; }

        public nqReferenceEntryPixelFormat ReferencePixelFormat { get; }

        public int BytesPerPixel { get; }

        public uint NumberOfLanes { get; }

        /// <summary>The handle the entry bodies are streamed into (writing instance only).</summary>
        public SafeFileHandle FileHandle { get; }

        /// <summary>The entry read last.</summary>
        public EntryData CurrentEntry { get; }

        /// <summary>Another instance reading the same file while this one writes it.</summary>
        public nqDefectFile CreateSharedReadOnlyInstance()
        {
            return new nqDefectFile(this);
        }

        /// <summary>Writes the header of a reference entry; the caller then writes its aRowsInUse x aColumnsInUse pixels. Returns the entry number.</summary>
        public ulong BeginReferenceEntry(ulong aRepeatNumber, uint aWidth, uint aHeight, uint aRowsInUse, uint aColumnsInUse)
        {
            return BeginEntry(ReferenceEntryFlag, aRepeatNumber, 0, 0, 0.0, aWidth, aHeight, aRowsInUse, aColumnsInUse, 0, new int[0]);
        }

        /// <summary>Writes the header of a defect entry on the defective lanes (numbered from 1); the caller then writes its aNumberOfBlobs blobs. Returns the entry number.</summary>
        public ulong BeginDefectEntry(ulong aRepeatNumber, int aRegX, int aRegY, double aRegQuality, int[] aDefectiveLanes, uint aNumberOfBlobs)
        {
            if (aNumberOfBlobs > MaxBlobsPerEntry)
            {
                throw new ArgumentOutOfRangeException(nameof(aNumberOfBlobs), $"at most {MaxBlobsPerEntry} blobs an entry");
            }
            return BeginEntry(0, aRepeatNumber, aRegX, aRegY, aRegQuality, 0, 0, 0, 0, aNumberOfBlobs, aDefectiveLanes);
        }

        private ulong BeginEntry(uint aFlags, ulong aRepeatNumber, int aRegX, int aRegY, double aRegQuality,
            uint aWidth, uint aHeight, uint aRows, uint aColumns, uint aNumberOfBlobs, int[] aLanes)
        {
            if (mWriteHandle == Kernel32.HFILE_ERROR)
            {
                throw new InvalidOperationException("nqDefectFile: this instance does not write the file.");
            }
            byte[] header = new byte[EntryHeaderSize + 4 * aLanes.Length];
            using (var writer = new BinaryWriter(new MemoryStream(header)))
            {
                writer.Write(EntryMagic);
                writer.Write(aFlags);
                writer.Write(++mEntriesWritten);
                writer.Write(aRepeatNumber);
                writer.Write(aRegX);
                writer.Write(aRegY);
                writer.Write(aRegQuality);
                writer.Write(aWidth);
                writer.Write(aHeight);
                writer.Write(aRows);
                writer.Write(aColumns);
                writer.Write(aNumberOfBlobs);
                writer.Write((uint)aLanes.Length);
                foreach (int lane in aLanes)
                {
                    writer.Write(lane);
                }
            }
            Write(header);
            return mEntriesWritten;
        }

        private unsafe void Write(byte[] aBytes)
        {
            fixed (byte* p = aBytes)
            {
                if (!Kernel32.WriteFile(new IntPtr(mWriteHandle), (IntPtr)p, (uint)aBytes.Length, out uint written, IntPtr.Zero))
                {
                    throw new IOException($"nqDefectFile: cannot write {FullName}: {Kernel32.GetWinIoErrorMessage()}");
                }
            }
        }

        /// <summary>Goes back to the first entry.</summary>
        public void Rewind()
        {
            mPosition = FileHeaderSize;
            mLastReferenceOffset = -1;
        }

        /// <summary>Reads the headers of the next complete entry into <see cref="CurrentEntry"/> and moves past it; false at the end.</summary>
        public bool ReadHeadersAndNext()
        {
            if (!ReadEntryHeaders(mPosition, out long next))
            {
                return false;
            }
            if (CurrentEntry.IsReference)
            {
                mLastReferenceOffset = mPosition;
            }
            else if (mLastReferenceOffset >= 0)
            {
                CurrentEntry.ReadReferenceHeader(ReadBytes(mLastReferenceOffset, EntryHeaderSize));
            }
            mPosition = next;
            return true;
        }

        /// <summary>Reads entry aEntryNumber (from 1) into <see cref="CurrentEntry"/>: only its headers, or also its reference image and blobs.</summary>
        public bool GotoAndReadEntry(ulong aEntryNumber, bool aHeadersOnly)
        {
            while ((ulong)mEntryOffsets.Count < aEntryNumber && ReadEntryHeaders(mIndexEnd, out long next))
            {
                mIndexEnd = next;
            }
            if (aEntryNumber == 0 || (ulong)mEntryOffsets.Count < aEntryNumber)
            {
                return false;
            }
            long offset = mEntryOffsets[(int)aEntryNumber - 1];
            ReadEntryHeaders(offset, out long end);
            long referenceOffset = -1;
            for (int i = (int)aEntryNumber - 1; i >= 0 && referenceOffset < 0; i--)
            {
                byte[] header = ReadBytes(mEntryOffsets[i], EntryHeaderSize);
                if ((BitConverter.ToUInt32(header, 4) & ReferenceEntryFlag) != 0)
                {
                    referenceOffset = mEntryOffsets[i];
                }
            }
            if (referenceOffset >= 0)
            {
                byte[] referenceHeader = ReadBytes(referenceOffset, EntryHeaderSize);
                CurrentEntry.ReadReferenceHeader(referenceHeader);
                if (!aHeadersOnly)
                {
                    long referenceBytes = (long)BitConverter.ToUInt32(referenceHeader, 48) * BitConverter.ToUInt32(referenceHeader, 52) * BytesPerPixel;
                    long referenceCapacity = (long)BitConverter.ToUInt32(referenceHeader, 40) * BitConverter.ToUInt32(referenceHeader, 44) * BytesPerPixel;
                    CurrentEntry.SetReferenceData(ReadBytes(referenceOffset + EntryHeaderSize, (int)referenceBytes), Math.Max(referenceBytes, referenceCapacity));
                }
            }
            if (!aHeadersOnly && !CurrentEntry.IsReference)
            {
                long blobsStart = offset + EntryHeaderSize + 4 * CurrentEntry.NumberOfDefectiveLanes;
                CurrentEntry.SetBlobData(ReadBytes(blobsStart, (int)(end - blobsStart)));
            }
            return true;
        }

        /// <summary>Reads the entry header and lane list at aOffset and finds where the entry ends; false if no complete entry is there.</summary>
        private bool ReadEntryHeaders(long aOffset, out long aNext)
        {
            aNext = aOffset;
            byte[] header = ReadBytes(aOffset, EntryHeaderSize);
            if (header == null || BitConverter.ToUInt32(header, 0) != EntryMagic)
            {
                return false;
            }
            uint numberOfLanes = BitConverter.ToUInt32(header, 60);
            byte[] lanes = ReadBytes(aOffset + EntryHeaderSize, (int)(4 * numberOfLanes));
            if (lanes == null)
            {
                return false;
            }
            long next = aOffset + EntryHeaderSize + lanes.Length;
            if ((BitConverter.ToUInt32(header, 4) & ReferenceEntryFlag) != 0)
            {
                next += (long)BitConverter.ToUInt32(header, 48) * BitConverter.ToUInt32(header, 52) * BytesPerPixel;
            }
            else
            {
                var blob = new EntryData.Blob(null);
                uint numberOfBlobs = BitConverter.ToUInt32(header, 56);
                for (uint b = 0; b < numberOfBlobs; b++)
                {
                    byte[] blobHeader = ReadBytes(next, blob.HeaderSize);
                    if (blobHeader == null)
                    {
                        return false;
                    }
                    blob.ReadBlobHeader(blobHeader, 0);
                    next += blob.HeaderSize + blob.VisualDataLength;
                }
            }
            if (next > ReadStream.Length)
            {
                return false;
            }
            CurrentEntry.ReadEntryHeader(header, lanes);
            if (CurrentEntry.CurrentEntryNumber == (ulong)mEntryOffsets.Count + 1)
            {
                mEntryOffsets.Add(aOffset);
                mIndexEnd = next;
            }
            aNext = next;
            return true;
        }

        private FileStream ReadStream
        {
            get
            {
                if (mReadStream == null)
                {
                    mReadStream = new FileStream(FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096);
                }
                return mReadStream;
            }
        }

        /// <summary>aCount bytes at aOffset, or null if the file is shorter.</summary>
        private byte[] ReadBytes(long aOffset, int aCount)
        {
            var stream = ReadStream;
            if (aOffset + aCount > stream.Length)
            {
                return null;
            }
            byte[] bytes = new byte[aCount];
            stream.Position = aOffset;
            int done = 0;
            while (done < aCount)
            {
                int n = stream.Read(bytes, done, aCount - done);
                if (n <= 0)
                {
                    return null;
                }
                done += n;
            }
            return bytes;
        }

        public void Dispose()
        {
            mReadStream?.Dispose();
            mReadStream = null;
            if (mWriteHandle != Kernel32.HFILE_ERROR)
            {
                Kernel32.CloseHandle(new IntPtr(mWriteHandle));
                mWriteHandle = Kernel32.HFILE_ERROR;
            }
            CurrentEntry.Free();
        }

        /// <summary>One entry of the file as read last: its headers, and after a full read its reference image and blob data in unmanaged memory.</summary>
        public class EntryData
        {
            private readonly List<int> mLanes = new List<int>();
            private readonly List<int> mBlobOffsets = new List<int>();
            private IntPtr mReferenceData;
            private long mReferenceCapacity;
            private IntPtr mBlobData;

            internal EntryData()
            {
                CurrentLane = new Lane(this);
                CurrentBlob = new Blob(this);
            }

            public ulong CurrentEntryNumber { get; private set; }

            public ulong CurrentRepeatNumber { get; private set; }

            public bool IsReference { get; private set; }

            public int RegX { get; private set; }

            public int RegY { get; private set; }

            public double RegQuality { get; private set; }

            public uint ReferenceWidth { get; private set; }

            public uint ReferenceHeight { get; private set; }

            public uint ReferenceRowsInUse { get; private set; }

            public uint ReferenceColumnsInUse { get; private set; }

            /// <summary>The reference image (rows of ReferenceColumnsInUse pixels, packed) after a full read; zero before.</summary>
            public IntPtr ReferenceDataPtr => mReferenceData;

            public uint NumberOfStoredBlobs { get; private set; }

            public uint NumberOfDefectiveLanes => (uint)mLanes.Count;

            /// <summary>The lane cursor: select a defective lane by its index to read its lane number.</summary>
            public Lane CurrentLane { get; }

            /// <summary>The blob read by <see cref="GotoAndReadBlobHeader"/>.</summary>
            public Blob CurrentBlob { get; }

            /// <summary>Reads the header of blob aBlobIndex of a fully read defect entry into <see cref="CurrentBlob"/>.</summary>
            public void GotoAndReadBlobHeader(uint aBlobIndex)
            {
                if (aBlobIndex >= mBlobOffsets.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(aBlobIndex), "the blob is not loaded (read the entry with its data first)");
                }
                CurrentBlob.ReadBlobHeader(mBlobData + mBlobOffsets[(int)aBlobIndex]);
            }

            internal void ReadEntryHeader(byte[] aHeader, byte[] aLanes)
            {
                IsReference = (BitConverter.ToUInt32(aHeader, 4) & ReferenceEntryFlag) != 0;
                CurrentEntryNumber = BitConverter.ToUInt64(aHeader, 8);
                CurrentRepeatNumber = BitConverter.ToUInt64(aHeader, 16);
                RegX = BitConverter.ToInt32(aHeader, 24);
                RegY = BitConverter.ToInt32(aHeader, 28);
                RegQuality = BitConverter.ToDouble(aHeader, 32);
                ReferenceWidth = ReferenceHeight = ReferenceRowsInUse = ReferenceColumnsInUse = 0;
                if (IsReference)
                {
                    ReadReferenceHeader(aHeader);
                }
                NumberOfStoredBlobs = BitConverter.ToUInt32(aHeader, 56);
                mLanes.Clear();
                for (int i = 0; i < aLanes.Length; i += 4)
                {
                    mLanes.Add(BitConverter.ToInt32(aLanes, i));
                }
                mBlobOffsets.Clear();
                CurrentLane.SelectIndexedPosition(0);
            }

            internal void ReadReferenceHeader(byte[] aReferenceHeader)
            {
                ReferenceWidth = BitConverter.ToUInt32(aReferenceHeader, 40);
                ReferenceHeight = BitConverter.ToUInt32(aReferenceHeader, 44);
                ReferenceRowsInUse = BitConverter.ToUInt32(aReferenceHeader, 48);
                ReferenceColumnsInUse = BitConverter.ToUInt32(aReferenceHeader, 52);
            }

            internal void SetReferenceData(byte[] aPixels, long aCapacity)
            {
                if (mReferenceCapacity < aCapacity || mReferenceData == IntPtr.Zero)
                {
                    FreeReference();
                    mReferenceCapacity = Math.Max(1, aCapacity);
                    mReferenceData = Marshal.AllocHGlobal((IntPtr)mReferenceCapacity);
                }
                Marshal.Copy(aPixels, 0, mReferenceData, aPixels.Length);
            }

            internal void SetBlobData(byte[] aBlobs)
            {
                if (mBlobData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(mBlobData);
                }
                mBlobData = Marshal.AllocHGlobal(Math.Max(1, aBlobs.Length));
                Marshal.Copy(aBlobs, 0, mBlobData, aBlobs.Length);
                var blob = new Blob(null);
                int offset = 0;
                for (uint b = 0; b < NumberOfStoredBlobs; b++)
                {
                    mBlobOffsets.Add(offset);
                    blob.ReadBlobHeader(aBlobs, offset);
                    offset += blob.HeaderSize + blob.VisualDataLength;
                }
            }

            private void FreeReference()
            {
                if (mReferenceData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(mReferenceData);
                    mReferenceData = IntPtr.Zero;
                    mReferenceCapacity = 0;
                }
            }

            internal void Free()
            {
                FreeReference();
                if (mBlobData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(mBlobData);
                    mBlobData = IntPtr.Zero;
                }
                mBlobOffsets.Clear();
            }

            /// <summary>Cursor over the defective lanes of the entry.</summary>
            public class Lane
            {
                private readonly EntryData mEntry;
                private int mIndex;

                internal Lane(EntryData aEntry)
                {
                    mEntry = aEntry;
                }

                public void SelectIndexedPosition(uint aIndex)
                {
                    mIndex = (int)aIndex;
                }

                /// <summary>The lane number (from 1) of the selected defective lane.</summary>
                public int RealLaneNumber => mIndex < mEntry.mLanes.Count ? mEntry.mLanes[mIndex] : 0;
            }

            /// <summary>
            /// A defect blob: a 22-byte header (ushort flags; int defect pixels, run blocks, live pixels; ushort left, top, right, bottom)
            /// followed by its visual data (run blocks of 4 bytes, then 3 bytes a live pixel).
            /// </summary>
            public class Blob
            {
                /// <summary>A blob of aEntry, or (with null) one read from a stream on its own.</summary>
                public Blob(EntryData aEntry)
                {
                }

                public int HeaderSize => 22;

                public nqDefectBlobFlags DefectFlags { get; private set; }

                public int NumberOfDefectPixels { get; private set; }

                public int NumberOfRleBlocks { get; private set; }

                public int NumberOfLivePixels { get; private set; }

                public int Left { get; private set; }

                public int Top { get; private set; }

                public int Right { get; private set; }

                public int Bottom { get; private set; }

                public int Width => Right - Left + 1;

                public int Height => Bottom - Top + 1;

                public int VisualDataLength => NumberOfRleBlocks * 4 + NumberOfLivePixels * 3;

                /// <summary>The blob's visual data, right behind the header read last.</summary>
                public IntPtr VisualDataStream { get; private set; }

                /// <summary>Reads the blob header at aHeader.</summary>
                public void ReadBlobHeader(IntPtr aHeader)
                {
                    byte[] header = new byte[HeaderSize];
                    Marshal.Copy(aHeader, header, 0, HeaderSize);
                    ReadBlobHeader(header, 0);
                    VisualDataStream = aHeader + HeaderSize;
                }

                internal void ReadBlobHeader(byte[] aBytes, int aOffset)
                {
                    DefectFlags = (nqDefectBlobFlags)BitConverter.ToUInt16(aBytes, aOffset);
                    NumberOfDefectPixels = BitConverter.ToInt32(aBytes, aOffset + 2);
                    NumberOfRleBlocks = BitConverter.ToInt32(aBytes, aOffset + 6);
                    NumberOfLivePixels = BitConverter.ToInt32(aBytes, aOffset + 10);
                    Left = BitConverter.ToUInt16(aBytes, aOffset + 14);
                    Top = BitConverter.ToUInt16(aBytes, aOffset + 16);
                    Right = BitConverter.ToUInt16(aBytes, aOffset + 18);
                    Bottom = BitConverter.ToUInt16(aBytes, aOffset + 20);
                    VisualDataStream = IntPtr.Zero;
                }
            }
        }
    }
}
