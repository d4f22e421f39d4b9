using System;

namespace TubeBase
{

	public static partial class nqEyeStatus
	{
		// Error code list

		private const int maxNumberOfErrorTypes = 256;

		/// <summary>
		/// Each flag bit stands for one raw status code: bit n (1 &lt;&lt; n) matches
		/// nqEyeStatuses[n + 1], so keep both lists in the same order.
		/// </summary>
		[Flags]
		public enum nqEyeStatusFlags
		{
			NONE = 0x000,
			IS_CAP_STATUS_API_NO_DEST_MEM = 0x001,
			IS_CAP_STATUS_API_CONVERSION_FAILED = 0x002,
			IS_CAP_STATUS_API_IMAGE_LOCKED = 0x004,
			IS_CAP_STATUS_DRV_OUT_OF_BUFFERS = 0x008,
			IS_CAP_STATUS_DRV_DEVICE_NOT_READY = 0x010,
			IS_CAP_STATUS_USB_TRANSFER_FAILED = 0x020,
			IS_CAP_STATUS_DEV_TIMEOUT = 0x040,
			IS_CAP_STATUS_ETH_BUFFER_OVERRUN = 0x080,
			IS_CAP_STATUS_ETH_MISSED_IMAGES = 0x100,
		}

		// Camera Status Codes (partial list)
		const int IS_CAP_STATUS_API_NO_DEST_MEM = 0xa2;         // 162	There is no destination memory for copying the finished image.
		/// <summary>
		/// Raw codes index CameraStatusMessage directly, so each must stay below
		/// maxNumberOfErrorTypes (256).
		/// </summary>
		const int IS_CAP_STATUS_API_CONVERSION_FAILED = 0xa3;   // 163	The current image could not be processed correctly,
		const int IS_CAP_STATUS_API_IMAGE_LOCKED = 0xa5;        // 165	The destination buffers are locked and could not be written to.
		const int IS_CAP_STATUS_DRV_OUT_OF_BUFFERS = 0xb2;      // 178	No free internal image memory is available to the driver.The image was discarded.
		const int IS_CAP_STATUS_DRV_DEVICE_NOT_READY = 0xb4;    // 180	The camera is no longer available.It is not possible to access images that have already been transferred.
		const int IS_CAP_STATUS_USB_TRANSFER_FAILED = 0xc7;     // 199	The image was not transferred over the USB bus.
		const int IS_CAP_STATUS_DEV_TIMEOUT = 0xd6;             // 214	The maximum allowable time for image capturing in the camera was exceeded.
		const int IS_CAP_STATUS_ETH_BUFFER_OVERRUN = 0xe4;      // 228	The sensor transfers more data than the internal camera memory of the GigE uEye can accommodate.
		const int IS_CAP_STATUS_ETH_MISSED_IMAGES = 0xe5;       // 229	Freerun mode: The GigE uEye camera could neither process nor output an image captured by the sensor. Hardware trigger mode: The GigE uEye camera received a hardware trigger signal which could not be processed because the sensor was still busy.

		/// <summary>
		/// Index 0 means no error and matches NONE; the remaining entries follow the flag bits in
		/// order.
		/// </summary>
		static private readonly int[] nqEyeStatuses = new int[] {
			0x00,
			IS_CAP_STATUS_API_NO_DEST_MEM,
			IS_CAP_STATUS_API_CONVERSION_FAILED,
			IS_CAP_STATUS_API_IMAGE_LOCKED,
			IS_CAP_STATUS_DRV_OUT_OF_BUFFERS,
			IS_CAP_STATUS_DRV_DEVICE_NOT_READY,
			IS_CAP_STATUS_USB_TRANSFER_FAILED,
			IS_CAP_STATUS_DEV_TIMEOUT,
			IS_CAP_STATUS_ETH_BUFFER_OVERRUN,
			IS_CAP_STATUS_ETH_MISSED_IMAGES
		};

		/// <summary>
		/// Static fields initialize in text order, and _GetStatusMessages uses only constants.
		/// Codes without a text map to null.
		/// </summary>
		static private readonly string[] CameraStatusMessage = _GetStatusMessages();
		static private uEye.UEYE_CAPTURE_STATUS_INFO CaptureStatusInfo = new uEye.UEYE_CAPTURE_STATUS_INFO();

		private static string[] _GetStatusMessages()
		{
			// Sized to cover every byte value, so a code such as 0xe5 = 229 is a valid index.
			string[] errors = new string[maxNumberOfErrorTypes];
			errors[IS_CAP_STATUS_API_NO_DEST_MEM] = "There is no destination memory for copying the finished image.";
			errors[IS_CAP_STATUS_API_CONVERSION_FAILED] = "The current image could not be processed correctly.";
			errors[IS_CAP_STATUS_API_IMAGE_LOCKED] = "The destination buffers are locked and could not be written to.";
			errors[IS_CAP_STATUS_DRV_OUT_OF_BUFFERS] = "No free internal image memory is available to the driver. The image was discarded.";
			errors[IS_CAP_STATUS_DRV_DEVICE_NOT_READY] = "The camera is no longer available. It is not possible to access images that have already been transferred.";
			errors[IS_CAP_STATUS_USB_TRANSFER_FAILED] = "The image was not transferred over the USB bus.";
			errors[IS_CAP_STATUS_DEV_TIMEOUT] = "The maximum allowable time for image capturing in the camera was exceeded.";
			errors[IS_CAP_STATUS_ETH_BUFFER_OVERRUN] = "The sensor transfers more data than the internal camera memory of the GigE uEye can accommodate.";
			errors[IS_CAP_STATUS_ETH_MISSED_IMAGES] = "Freerun mode: The GigE uEye camera could neither process nor output an image captured by the sensor.\r\nHardware trigger mode: The GigE uEye camera received a hardware trigger signal which could not be processed because the sensor was still busy.";
			return errors;
		}

		public static nqEyeStatusFlags CaptureStatusAndLogErrors(nqEye[] uEyes, int cameraIndexInArray, bool resetCaptureStatus)
		{
			// Picks the camera by its array index and passes that index along. An index outside
			// the array throws IndexOutOfRangeException.
			return CaptureStatusAndLogErrors(uEyes[cameraIndexInArray], cameraIndexInArray, resetCaptureStatus);
		}

	}
}
