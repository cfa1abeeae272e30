/*
 * Declares an exception type that adds nothing to Exception and passes an optional message and
 * inner exception to its base constructors.
 */
using System;
namespace SOLMEDEX.CustomExceptions
{
    public class HwIdMismatchException : Exception
    {
        public HwIdMismatchException()
        : base() { }

        public HwIdMismatchException(String message)
        : base(message) { }

        public HwIdMismatchException(String message, Exception inner)
        : base(message, inner) { }
    }
}
