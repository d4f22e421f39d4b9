/*
 * Declares one layout method for image components, with a live view flag.
 */
namespace TubeBase
{
    public interface IGPUShader
    {
        void LayoutImageComponents(bool isLiveViewEvent);
    }
}
