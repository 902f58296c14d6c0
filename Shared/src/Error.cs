using System;

namespace Shared
{
    /// <summary>
    /// Error of a call
    /// </summary>
    public class Error
    {
        public Error(string message)
        {
            Message = message;
        }

        public Error(Exception ex) : this(ex.Message)
        {
        }

        public string Message { get; }
    }
}
