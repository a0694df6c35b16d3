using System;

namespace GaldeBex
{
    /// <summary>
    /// Summary description for CancelEventArgs<T>.
    /// </summary>
    public class CancelEventArgs<T> : EventArgs<T>
    {
        /// <summary>
        /// This starts as false, so the operation goes ahead unless a handler sets Cancel.
        /// </summary>
        private bool _cancel;

        /// <summary>
        /// Constructs the args with the supplied value
        /// </summary>
        /// <param name="aValue">The value</param>
        public CancelEventArgs(T aValue)
            : base(aValue)
        {
        }

        /// <summary>
        /// Gets or sets a value indicating whether the operation should be canceled
        /// </summary>
        /// <value>
        /// True if the operation should be canceled; otherwise, false.
        /// </value>
        public bool Cancel
        {
            // Handlers share one args instance, so any of them can set this and the raiser reads
            // the final value.
            get { return _cancel; }
            set { _cancel = value; }
        }
    }
}
