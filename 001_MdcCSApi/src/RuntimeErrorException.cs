/*
 * Exception type that carries only a message string.
 */
using System;

namespace MdcCSApi
{
    public class RuntimeErrorException : Exception
    {
        public RuntimeErrorException(String message) : base(message) { }
    }
}
