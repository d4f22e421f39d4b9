/*
 * Tallies camera capture errors by kind, with one tally for the stripe cameras and another for the
 * traversing camera.
 */
using System.Management;

namespace TubeBase
{
    public class tsCameraError
    {
        public int IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors = 0;
        public int IS_CAP_STATUS_DEV_TIMEOUT_Errors = 0;
        public int IS_CAP_STATUS_API_NO_DEST_MEM_Errors = 0;
        public int OtherErrors = 0;
        /// <summary>
        /// Summed on each read, so it follows the counters; e.g. 2 timeouts plus 1 other error give
        /// 3.
        /// </summary>
        public int ErrorsTotal
        {
            get
            {
                return IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors + IS_CAP_STATUS_DEV_TIMEOUT_Errors + IS_CAP_STATUS_API_NO_DEST_MEM_Errors + OtherErrors;
            }
        }
        public bool ErrorOccured
        {
            get
            {
                return ErrorsTotal > 0;
            }
        }
    }
    public class tsCameraErrors
    {
        public tsCameraError StripeCameras = new tsCameraError();
        public tsCameraError TraversingCamera = new tsCameraError();
    }
}
