namespace TubeBase.ImageProcessing
{
    /// <summary>Базовый компрессор цветового канала</summary>
    public abstract class BaseChannelCompressor : IColorChannelCompressor
    {
        /// <summary>Задает порядок компрессии пикселей</summary>
        public bool ByteOrderInverse { get; set; }

        /// <summary>Компрессует значения по адресу sourceImagePointer в byte и записывает его по адресу targetImagePointer</summary>
        /// <param name="sourceImagePointer">Указатель на первый из 4-х uint-байтов в источнике</param>
        /// <param name="targetImagePointer">Указатель на байт-приемник</param>
        public unsafe void Compress(uint* sourceImagePointer, uint* targetImagePointer)
        {
            // With ByteOrderInverse the four source words are passed in reverse, so word 3 ends up
            // in the lowest byte of the packed result. Execute sets this flag when MirrorX is on,
            // so the row is also mirrored inside each group of four.
            if (ByteOrderInverse)
                Compress(sourceImagePointer[3], sourceImagePointer[2], sourceImagePointer[1], sourceImagePointer[0], targetImagePointer);
            else
                Compress(*sourceImagePointer++, *sourceImagePointer++, *sourceImagePointer++, *sourceImagePointer, targetImagePointer);
        }

        /// <summary>Компрессует 4 бута-значения (32-битного изображения) и сохраняет в таргет 8-битное значение</summary>
        /// <param name="sourceValue0">Значение первого байта исходного изображения</param>
        /// <param name="sourceValue1">Значение второго байта исходного изображения</param>
        /// <param name="sourceValue2">Значение третьего байта исходного изображения</param>
        /// <param name="sourceValue3">Значение четвертого байта исходного изображения</param>
        /// <param name="targetImagePointer">Указатель на байт в результирующем изображении</param>
        public abstract unsafe void Compress(uint sourceValue0, uint sourceValue1, uint sourceValue2, uint sourceValue3, uint* targetImagePointer);
    }
}
