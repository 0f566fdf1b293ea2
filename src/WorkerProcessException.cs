using System;

namespace Dalvavia
{
    /// <summary>
    /// Error reply of a worker process, with its error and internal error codes.
    /// </summary>
    public class WorkerProcessException : Exception
    {
        public readonly int Error;
        public readonly int InternalError;

        public WorkerProcessException(string message, int error, int internalError) : base(message)
        {
            Error = error;
            InternalError = internalError;
        }
    }
}
