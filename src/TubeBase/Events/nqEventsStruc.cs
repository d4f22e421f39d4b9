/*
 * Declares callback signatures that carry camera position, target position, data line and
 * registration values, plus a plain per-lane record.
 */
namespace TubeBase
{
	public delegate void SignalDelegate(long aCurrentCameraPosition, long aPosition, long dataLine, int RegX, int RegY, double RegQuality);
	public delegate void SignalDelegateEx(long aCurrentCameraPosition, long aPosition, long dataLinePrev, int RegXPrev, long dataLine, int RegX, int RegY, double RegQuality);

	public struct LANEstruc
	{
		public int left_pos;
		public int width;
		public bool enabled;
		public int defect_count;
	}
}
