/*
 * Combines two same-sized byte images pixel by pixel over a region of interest. The result is
 * written into the source image. Subclasses decide, per pixel pair, whether the output is
 * foreground or background.
 */
using System;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
	public abstract class BinaryCompare : BinaryImageTask
	{
		public override bool ChangesSourceImage { get { return true; } }

		/// <summary>
		/// Both buffers are stepped with the same stride. The target is only read; each source byte
		/// is replaced with FOREGROUND or BACKGROUND, which is why ChangesSourceImage reports true.
		/// </summary>
		public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
		{
			ExecutionInfo executionInfo = GetExecutionInfo(stride, width, height, true);
			Rectangle roi = executionInfo.Roi;

			byte* pSrc = executionInfo.GetStartPointer((byte*)sourceImagePointer, stride);
			byte* pDst = executionInfo.GetStartPointer((byte*)targetImagePointer, stride);
			unsafe
			{
				for (int y = roi.Top; y < roi.Bottom; y++)
				{
					// Row pointers are copied so the inner loop can advance along x while pSrc and
					// pDst stay at the row start until the stride step below.
					byte* pSrcLocal = pSrc;
					byte* pDstLocal = pDst;
					for (int x = roi.Left; x < roi.Right; x++)
					{
						if (ConditionMet(*pSrcLocal, *pDstLocal))
						{
							*pSrcLocal = FOREGROUND;
						}
						else
						{
							*pSrcLocal = BACKGROUND;
						}
						pSrcLocal++;
						pDstLocal++;
					} // for(x)
					pSrc += stride;
					pDst += stride;
				} // for (y)
			} // unsafe
		}

		/// <summary>
		/// Receives the current source and target bytes; returning true makes that source pixel
		/// FOREGROUND.
		/// </summary>
		protected abstract bool ConditionMet(byte gValSrc, byte gValDst);
	}

	public class BinaryOr : BinaryCompare
	{
		/// <summary>
		/// A pixel becomes foreground if either image has foreground there, e.g. source BACKGROUND
		/// with target FOREGROUND gives FOREGROUND.
		/// </summary>
		protected override bool ConditionMet(byte gValSrc, byte gValDst)
		{
			return gValSrc == FOREGROUND || gValDst == FOREGROUND;
		}
	}
}
