using System;

namespace ZALNOLIX.Installers.Common.Models
{
    /// <summary>
    /// The outcome of a check; a failure carries the message to show.
    /// </summary>
    public class OperationResult
    {
        public OperationResult(bool success, string message = null)
        {
            Success = success;
            Message = message;
        }

        public OperationResult(Exception exception)
            : this(false, exception.InnerException == null ? exception.Message : exception.Message + ": " + exception.InnerException.Message)
        {
        }

        public bool Success { get; }
        public string Message { get; }
    }
}
