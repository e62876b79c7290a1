#nullable enable
using System;

namespace DravaVex.UserControls
{
    /// <summary>
    /// Represents the arguments of a form close event.
    /// </summary>
    public class CloseEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the close type.
        /// </summary>
        public CloseType Type { get; }

        /// <summary>
        /// Gets the close return arguments.
        /// </summary>
        public object?[] Arguments { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CloseEventArgs"/> class.
        /// </summary>
        /// <param name="type"> The type of close operation. </param>
        /// <param name="arguments"> Arguments to return. </param>
        public CloseEventArgs(
            CloseType type,
            params object?[] arguments)
        {
            Type = type;
            // The array is stored without copying, so a caller still holding it sees later
            // changes. A call with no extra arguments yields an empty array, not null.
            Arguments = arguments;
        }
    }
}
