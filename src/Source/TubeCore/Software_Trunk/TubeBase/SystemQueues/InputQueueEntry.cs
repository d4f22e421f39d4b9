/*
 * Declares the callback signature for inserting a signal with positions, registration values and
 * flags.
 */
namespace TubeBase.SystemQueues
{
    public delegate void InsertSignalDelegate(long aCurrentCameraPosition , long aPosIndex , long dataLinePrev , int RegXPrev , long dataLine , int RegX , int RegY , double RegQuality , int repeatID, bool isSkippable);
}
