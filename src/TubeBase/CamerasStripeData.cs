/*
 * Holds per-stripe line counters for two cameras, the largest correction line count across them,
 * and an emergency error value.
 */
namespace TubeBase
{
    public struct CameraStripeData
    {
        public int AcquiredLines;
        public long AccumulatedLines;
        public int MasterCorrectionLines;
    }


    public struct CamerasStripeData
    {
        public CameraStripeData Cam1;
        public CameraStripeData Cam2;
        public int MaxCorrectionLines;
        public EmergencyError Error;
    }
}
