/*
 * Exception type that carries only a message.
 */
using System;

namespace TubeBase.Exceptions
{
    public class InvalidReferenceProfileException : Exception
    {
        public InvalidReferenceProfileException(string message) : base(message)
        {
        }
    }
}
