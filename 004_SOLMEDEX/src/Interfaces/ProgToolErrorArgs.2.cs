using System;
using System.Diagnostics.CodeAnalysis;
using static SOLMEDEX.APILayers.ProgramingError;

namespace SOLMEDEX.Interfaces
{
    /// <summary>
    /// Interface that is passed back to the program tool defining all the events that can occur internally.  The adapter class has to throw a subclass of this interface
    /// based on the mapping returned from the adapter manager.
    /// </summary>
    public interface ProgToolErrorArgs
    {
        DateTime TimeStamp { get; set; }
        /// <summary>
        /// Implementers return the error already mapped to the program tool's set.
        /// </summary>
        Error Error { get; set; }
    }
}
