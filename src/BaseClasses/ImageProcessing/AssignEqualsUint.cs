namespace TubeBase.ImageProcessing
{
    /// <summary>Task-объект для присваивания значения беззнакового целого числа</summary>
    public class AssignEqualsUint : IAssignOperator<uint>
    {
        /// <summary>Присваивает указанное значение value по адресу targetPointer.</summary>
        /// <param name="value">Беззнаковое целое число</param>
        /// <param name="targetPointer">Указатель на место, в которое записывается значение</param>
        public unsafe void Assign(uint value, void* targetPointer) => 
            *(uint*)targetPointer = value;
    }
}
