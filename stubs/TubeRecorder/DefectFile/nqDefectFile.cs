// Stand-in for the maker's TubeRecorder assembly: nqDefectFile, only the writer side production data opens and closes (the file is created in its folder and held open).
using System;
using System.IO;

namespace TubeRecorder.DefectFile
{
    public class nqDefectFile : IDisposable
    {
        private FileStream m_Stream;

        public nqDefectFile(int aMaxBlobsPerEntry, int aBytesPerPixel, string aFilePath, string aFileName, uint aMaxEntries, nqReferenceEntryPixelFormat aReferencePixelFormat, uint aNumberOfLanes, int aReferenceWidth, int aReferenceHeight)
        {
            this.FilePath = aFilePath;
            this.FileName = aFileName;
            this.MaxEntries = aMaxEntries;
            this.NumberOfLanes = aNumberOfLanes;
            this.ReferencePixelFormat = aReferencePixelFormat;
            m_Stream = new FileStream(Path.Combine(aFilePath, aFileName), FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        }

        public string FilePath { get; }

        public string FileName { get; }

        public uint MaxEntries { get; }

        public uint NumberOfLanes { get; }

        public nqReferenceEntryPixelFormat ReferencePixelFormat { get; }

        public void Dispose()
        {
            m_Stream?.Dispose();
            m_Stream = null;
        }
    }
}
