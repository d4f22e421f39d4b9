namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// This interface provides processing kernel for an image
    /// </summary>
    public interface IKernelProcessor 
    {      
        /// <summary>
        /// It applies a user defined kernel on an image
        /// </summary>
        byte Process(Kernel kernel);
    }
}
