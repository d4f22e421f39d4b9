/*
 * Converter whose scaling comes from an exchangeable resolution object.
 */
using System;

namespace TubeBase.Converter
{
    public abstract class LinearConverter<I, S, T> : Converter<I, S, T> where I : new()
    {
        public abstract IResolution Resolution { get; set; }
    }
}
