/*
 * Declares a typed write of a value through a raw pointer in unsafe code.
 */
namespace TubeBase.ImageProcessing
{
    public interface IAssignOperator <T>
    {
        unsafe void Assign(T value, void* target);
    }

}
