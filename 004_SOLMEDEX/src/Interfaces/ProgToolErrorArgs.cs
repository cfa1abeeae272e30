using System;

namespace SOLMEDEX.Interfaces
{
    public abstract class ProgToolErrorArgs : EventArgs
    {
        public abstract override string ToString();
    }
}
