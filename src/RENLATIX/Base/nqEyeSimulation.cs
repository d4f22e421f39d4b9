/*
 * Stands in for the camera driver API. Each method keeps the driver's call shape and returns its
 * status codes, mostly IS_SUCCESS, without touching hardware. InitCamera picks stripe or
 * traversing mode from the settings and opens a recorded stream file for this camera.
 * AllocImageMem creates the single native buffer that every image uses. Once CaptureVideo has
 * turned live mode on, each WaitForNextImage waits the configured delay, locks the buffer, fills
 * it from the file (wrapping to the start at its end) and hands out its pointer with a cycling
 * image ID; UnlockSeqBuf releases the lock. Without live mode, WaitForNextImage waits out the
 * timeout and reports a timeout.
 */
using System;
using System.Runtime.InteropServices;

using AuxiliaryFunctions;

namespace TubeBase
{
	///////////////////////////////////////////////////////////////////////////
	// Brilato camera simulation class for uEye cameras

	public class nqEyeSimulation
	{
		/// <summary>
		/// Holds the value last passed to SetShutterMode, which GetShutterMode returns; nothing
		/// else here reads it.
		/// </summary>
		protected uint _shutterMode = nqStrobeMode.Classic.ShutterMode;

		///////////////////////////////////////////////////////////////////////

		private const int IS_SUCCESS = 0;
		/// <summary>
		/// Status returned by WaitForNextImage when live mode is off.
		/// </summary>
		private const int IS_TIMED_OUT = 122;
		/// <summary>
		/// When passed as the wait argument, CaptureVideo reports the live state instead of
		/// starting live mode.
		/// </summary>
		private const int IS_GET_LIVE = 0x8000;

		private const int _skipped_lines = 1;           // Both zero & last line used for sync purpose.
		private static int _readLines = 44;            // (35/512) x 1MByte / (4 x 1280) = 44 lines

		/// <summary>
		/// One-based camera handle; InitCamera and GetCameraInfo subtract 1 to index per-camera
		/// file names and serial numbers.
		/// </summary>
		private int m_hCam;
		/// <summary>
		/// Set in InitCamera; it selects the serial-number source and the image-ID limit.
		/// </summary>
		private nqEye.CameraModes cameraMode;

		///////////////////////////////////////////////////////////////////////
		// Camera closed

		private bool _open = false;

		///////////////////////////////////////////////////////////////////////
		// Camera live capture

		private bool _liveVideo = false;
		/// <summary>
		/// Zero-based position in the image-ID cycle; the caller receives imageID + 1.
		/// </summary>
		private int imageID;

		///////////////////////////////////////////////////////////////////////
		// AOI related members

		private uEye.IS_RECT StripeAOI;

		/// <summary>
		/// The one buffer every simulated image is written into; AllocImageMem creates it and
		/// FreeImageMem disposes it.
		/// </summary>
		private Native.ExclusiveNativeBuffer StripeBuffer;

		///////////////////////////////////////////////////////////////////////
		// Input file related members

		private System.IO.FileStream fileStream;
		/// <summary>
		/// Handle of fileStream, used by the Kernel32 ReadFile and SetFilePointerEx calls. It is
		/// set only when an input stream pattern is configured.
		/// </summary>
		private Microsoft.Win32.SafeHandles.SafeFileHandle safeFileHandle;


		///////////////////////////////////////////////////////////////////////
		public Boolean IsOpen()
		{
			return _open;
		}


		///////////////////////////////////////////////////////////////////////
		// Constructor
		public nqEyeSimulation()
		{
		}

		///////////////////////////////////////////////////////////////////////
		public int InitCamera(int hCam)
		{
			m_hCam = hCam;

			// Traversing mode applies only when a traversing camera is expected and this handle
			// equals the expected camera count. For example, with 3 cameras expected, handle 3 is
			// traversing and handles 1 and 2 are stripe cameras.
			cameraMode = GD.SystemSettings.TraversingCameraExpected && m_hCam == GD.Settings.NumberOfCamerasExpected ? nqEye.CameraModes.Traversing : nqEye.CameraModes.Stripe;

			_open = true;

			// Open input simulation stream for playback
			if (!string.IsNullOrWhiteSpace(GD.StartParams.InputSimulationStreamFileNamePattern))
			{
				// The pattern is filled with the zero-based index, so handle 1 opens the file for
				// index 0.
				fileStream = new System.IO.FileStream(string.Format(GD.StartParams.InputSimulationStreamFileNamePattern, m_hCam - 1), System.IO.FileMode.Open, System.IO.FileAccess.Read);  // m_hCam - 1 , 0..10
				safeFileHandle = fileStream.SafeFileHandle;

				// Skip leading lines =>  models operation of DLL when readied to start acquisition (1st line still busy)
				SkipLines(_skipped_lines);

			}

			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		public int ExitCamera()
		{
			_open = false;

			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		public int ForceTrigger()
		{
			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		public int CaptureVideo(int wait)
		{
			if (wait == IS_GET_LIVE)
			{
				// Query result: 1 while live, 0 otherwise.
				return _liveVideo ? 1 : 0;
			}
			else
			{
				_liveVideo = true;
				return IS_SUCCESS;
			}
		}

		///////////////////////////////////////////////////////////////////////
		public int StopLiveVideo(int mode)
		{
			_liveVideo = false;
			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		public int FreezeVideo(int wait)
		{
			_liveVideo = false;
			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		// Camera settings

		///////////////////////////////////////////////////////////////////////
		public int AOI(uint nMode, IntPtr pParam, uint SizeOfParam)
		{
			// Copies the rectangle from the caller's memory. Its width sets the byte counts of the
			// line-based read and skip helpers; nMode and SizeOfParam are not checked.
			StripeAOI = (uEye.IS_RECT)Marshal.PtrToStructure(pParam, typeof(uEye.IS_RECT));

			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		public int ClearSequence()
		{
			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		// Buffer settings

		/////////////////////////////////////////////////////////////////////////
		public int AllocImageMem(int width, int height, int bits, ref IntPtr ppcImg, ref int pid)
		{
			// Ignores bits and leaves ppcImg and pid as passed; the buffer pointer reaches the
			// caller only through WaitForNextImage.
			StripeBuffer = new Native.ExclusiveNativeBuffer(-1, width, height, false);

			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		public int Renumerate(int mode)
		{
			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		public int FreeImageMem(IntPtr pImgMem, int id)
		{
			Termination.SafeDispose(ref StripeBuffer);

			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		public int SetImageMem(IntPtr pImgMem, int id)
		{
			// Nothing to do in simulation.
			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		public int AddToSequence(IntPtr pMem, int nId)
		{
			return IS_SUCCESS;
		}


		///////////////////////////////////////////////////////////////////////
		public int GetSensorInfo(nqEye.CameraModes cameraMode, ref uEye.SENSORINFO sensorInfo)
		{
			string nm = "";
			int w = 0;
			int h = 0;

			// Both modes report the same sensor. Any other mode leaves an empty name and zero size
			// but still returns success.
			switch (cameraMode)
			{
				case nqEye.CameraModes.Stripe:
					nm = "UI124xLE-C";
					w = 1280;
					h = 1024;
					break;
				case nqEye.CameraModes.Traversing:
					nm = "UI124xLE-C";
					w = 1280;
					h = 1024;
					break;
			}
			sensorInfo.SensorID = 1;
			sensorInfo.strSensorName = nm;
			sensorInfo.nMaxWidth = w;
			sensorInfo.nMaxHeight = h;

			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		public int GetCameraInfo(ref uEye.CAMINFO pCameraInfo)
		{
			pCameraInfo.Date = "01.01.2014";
			pCameraInfo.id = "CISimulator";
			string sn = null;
			switch (cameraMode)
			{
				case nqEye.CameraModes.Stripe:
					// Serial numbers come from a zero-based array, so handle 1 maps to entry 0.
					sn = GD.Settings.CameraSerialNumberOfCameraIDMinus1[m_hCam - 1];
					break;
				case nqEye.CameraModes.Traversing:
					sn = GD.Settings.CameraSerialNumberOfTraversingCamera;
					break;
			}
			pCameraInfo.SerNo = sn;
			pCameraInfo.Version = "Brilato Camera Simulator";

			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		public int ExitImageQueue()
		{
			imageID = 0;
			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		public int UnlockSeqBuf(int nNum, IntPtr pcMem)
		{
			// Unlocks only a locked buffer, so a repeated call for one image has no further
			// effect.
			if (StripeBuffer.IsLocked)
			{
				StripeBuffer.Unlock();
			}
			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		public int InitImageQueue(int Mode)
		{
			imageID = 0;
			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		public int SetShutterMode(uint shutterMode)
		{
			_shutterMode = shutterMode;
			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		public int GetShutterMode(out uint shutterMode)
		{
			shutterMode = _shutterMode;
			return IS_SUCCESS;
		}

		///////////////////////////////////////////////////////////////////////
		// WaitForNextImage

		public int WaitForNextImage(uint timeout, ref IntPtr ppcImg, ref int pid)
		{
			if (_liveVideo)
			{
				// The waiting time simulates the acquisition of a stripe image.
				System.Threading.Thread.Sleep(GD.StartParams.InputSimulationDelayMS);

				// The buffer stays locked after return, until UnlockSeqBuf, which marks it as
				// handed to the caller.
				StripeBuffer.Lock();

				ppcImg = StripeBuffer.MemoryPtr;

				// Filled after the pointer is set but before the return, so the caller receives a
				// complete stripe.
				ReadToBuffer();

				// IDs handed out run from 1 to the mode's buffer limit.
				pid = imageID + 1;

				int frameBufferIDLimit = 0;
				switch (cameraMode)
				{
					case nqEye.CameraModes.Stripe:
						frameBufferIDLimit = GD.Settings.NoOfStripeBuffers;
						break;
					case nqEye.CameraModes.Traversing:
						frameBufferIDLimit = GD.Settings.NumberOfCameraDriverImageBuffersForTraversingCamera;
						break;
				}
				// Wraps the counter. For example, with a limit of 4, successive calls return pid
				// 1, 2, 3, 4, then 1 again.
				imageID = (imageID + 1) % frameBufferIDLimit;
				return IS_SUCCESS;
			}
			else
			{
				// Blocks for the full timeout, like a driver that receives no image, then reports
				// IS_TIMED_OUT with a zero pointer and pid 0.
				System.Threading.Thread.Sleep((int)timeout);
				StripeBuffer.Lock();
				ppcImg = System.IntPtr.Zero;
				StripeBuffer.Unlock();
				pid = 0;
				return IS_TIMED_OUT;
			}
		}

		///////////////////////////////////////////////////////////////////////
		/// ReadToBuffer

		private void ReadToBuffer()
		{
			IntPtr addr = StripeBuffer.MemoryPtr;

			// One stripe of 32-bit pixels. For example, 44 lines of 1280 pixels is 44 × 1280 × 4 =
			// 225,280 bytes.
			uint bytesToRead = (uint)(GD.Settings.CameraStripeHeight_lines * GD.Settings.StripeWidthPerCamera * 4 /* RGB32 = 4 Bytes / pixel */);

			uint bytesRead = 0;
			TubeInterop.Kernel32.ReadFile(safeFileHandle, addr, bytesToRead, out bytesRead, IntPtr.Zero);

			// A short read means the end of the file was reached, so the rest of the buffer is
			// filled from the file's start and playback loops. For example, with 100,000 bytes
			// left, the first read takes them and the second reads 125,280 bytes after rewinding.
			if (bytesRead < bytesToRead)
			{
				addr = addr + (int)bytesRead;
				long pos;
				TubeInterop.Kernel32.SetFilePointerEx(safeFileHandle, 0, out pos, TubeInterop.Kernel32.MoveMethod.FILE_BEGIN);
				bytesToRead -= bytesRead;
				TubeInterop.Kernel32.ReadFile(safeFileHandle, addr, bytesToRead, out bytesRead, IntPtr.Zero);
			}
		}
		/// <summary>
		/// Older playback path: reads _readLines lines at the AOI width, then skips lines.
		/// </summary>
		private void ReadToBufferOld()
		{
			// First simulate old test case via _readLines logic
			ReadLines(_readLines);

			SkipLines(2);
		}

		private void ReadLines(int aLines)
		{
			ReadLinesFromFileToBuffer(StripeBuffer.MemoryPtr, aLines);
		}

		private void SkipLines(int aLines)
		{
			SkipLinesFromFile(2);
		}

		private void ReadLinesFromFileToBuffer(IntPtr addr, int aLines)
		{
			// Sized from the width set through AOI, not from the settings that ReadToBuffer uses.
			uint bytesToRead = (uint)(StripeAOI.s32Width * aLines * 4 /* RGB32 = 4 Bytes / pixel */);

			uint bytesRead = 0;
			TubeInterop.Kernel32.ReadFile(safeFileHandle, addr, bytesToRead, out bytesRead, IntPtr.Zero);

			// Same wrap-around as ReadToBuffer: it rewinds to the start and reads the remainder
			// just after the bytes already read.
			if (bytesToRead > bytesRead)
			{
				uint restBytesToRead = bytesToRead - bytesRead;
				addr = addr + (int)bytesRead;
				long pos;
				TubeInterop.Kernel32.SetFilePointerEx(safeFileHandle, 0, out pos, TubeInterop.Kernel32.MoveMethod.FILE_BEGIN);
				TubeInterop.Kernel32.ReadFile(safeFileHandle, addr, restBytesToRead, out bytesRead, IntPtr.Zero);
			}
		}

		private void SkipLinesFromFile(int aLines)
		{
			// Distance to move forward. For example, 2 lines of 1280 pixels is 2 × 1280 × 4 =
			// 10,240 bytes.
			long movePosition = (uint)(StripeAOI.s32Width * aLines * 4 /* RGB32 = 4 Bytes / pixel */);

			long pos;
			// Moves relative to the current position; pos receives the new absolute offset.
			TubeInterop.Kernel32.SetFilePointerEx(safeFileHandle, movePosition, out pos, TubeInterop.Kernel32.MoveMethod.FILE_CURRENT);

			if (movePosition > pos)
			{
				long beyondOverflow = movePosition - pos;
				TubeInterop.Kernel32.SetFilePointerEx(safeFileHandle, beyondOverflow, out pos, TubeInterop.Kernel32.MoveMethod.FILE_BEGIN);
			}
		}

		/// <summary>
		/// CleanBuffer
		/// </summary>
		private unsafe void CleanBuffer(uint aARGB32Value)
		{
			IntPtr addr = StripeBuffer.MemoryPtr;

			uint* aPointer = (uint*)addr.ToPointer();

			// Writes Width × Height 32-bit values, for example 1280 × 1024 = 1,310,720 pixels,
			// each set to aARGB32Value.
			for (int i = 0; i < StripeBuffer.Width * StripeBuffer.Height; i++)
			{
				aPointer[i] = aARGB32Value;
			}

		}

	}// nqEyeSimulation
}
