/*
 * Abstract event arguments for programming-tool errors; every subclass supplies its own ToString
 * text.
 */
using System;

namespace SOLMEDEX.Interfaces
{
    public abstract partial class ProgToolErrorArgs : EventArgs
    {
        public abstract override string ToString();
    }
}
