using System;
using System.Diagnostics.CodeAnalysis;
using static SOLMEDEX.APILayers.ProgramingError;

namespace SOLMEDEX.Interfaces
{
    /// <summary>
    /// Args that are passed back to the program tool defining all the events that can occur internally.  The adapter class has to throw a subclass of this class
    /// based on the mapping returned from the adapter manager.
    /// </summary>
    public abstract partial class ProgToolErrorArgs
    {
        public DateTime TimeStamp { get; set; }
        /// <summary>
        /// Subclasses set the error already mapped to the program tool's set.
        /// </summary>
        public Error Error { get; set; }
    }
}
