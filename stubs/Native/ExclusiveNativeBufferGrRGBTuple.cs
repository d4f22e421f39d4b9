// Stand-in for the maker's Native buffer assembly: ExclusiveNativeBufferGrRGBTuple, four equal native buffers holding the gray, red, green and blue channels.
using System;

namespace Native
{
    /// <summary>
    /// Four <see cref="ExclusiveNativeBuffer"/>s of one size, one per channel (gray, red, green, blue), locked and sized together.
    /// </summary>
    public class ExclusiveNativeBufferGrRGBTuple : IExclusiveNativeBufferTuple, IDisposable
    {
        public ExclusiveNativeBufferGrRGBTuple(int aNumber, int aWidth, int aHeight)
        {
            Gray = new ExclusiveNativeBuffer(aNumber, aWidth, aHeight);
            R = new ExclusiveNativeBuffer(aNumber, aWidth, aHeight);
            G = new ExclusiveNativeBuffer(aNumber, aWidth, aHeight);
            B = new ExclusiveNativeBuffer(aNumber, aWidth, aHeight);
        }

        public ExclusiveNativeBuffer Gray { get; private set; }

        public ExclusiveNativeBuffer R { get; private set; }

        public ExclusiveNativeBuffer G { get; private set; }

        public ExclusiveNativeBuffer B { get; private set; }

        public int ColumnsInUse
        {
            get { return Gray.ColumnsInUse; }
            set { Gray.ColumnsInUse = R.ColumnsInUse = G.ColumnsInUse = B.ColumnsInUse = value; }
        }

        public int RowsInUse
        {
            get { return Gray.RowsInUse; }
            set { Gray.RowsInUse = R.RowsInUse = G.RowsInUse = B.RowsInUse = value; }
        }

        /// <summary>Whether any of the four buffers is locked.</summary>
        public bool IsLocked
        {
            get { return Gray.IsLocked || R.IsLocked || G.IsLocked || B.IsLocked; }
        }

        public void Lock()
        {
            Gray.Lock();
            R.Lock();
            G.Lock();
            B.Lock();
        }

        public void Unlock()
        {
            B.Unlock();
            G.Unlock();
            R.Unlock();
            Gray.Unlock();
        }

        public void Dispose()
        {
            Gray.Dispose();
            R.Dispose();
            G.Dispose();
            B.Dispose();
        }
    }
}
