/*
 * Defines a minimum and maximum timer period pair and a one-shot or periodic mode.
 */
namespace TubeBase
{
    public struct TimerCaps
    {
        public uint periodMin;
        public uint periodMax;
    }

    public enum TimerMode
    {
        OneShot,
        Periodic
    }
}
