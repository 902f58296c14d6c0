namespace Shared
{
    /// <summary>
    /// Result of a call: Success when no Error is set.
    /// </summary>
    public class CallResult
    {
        public Error Error { get; set; }
        public bool Success => Error == null;
    }

    /// <summary>
    /// Result of a call with data. Data may be set together with Error.
    /// </summary>
    public class CallResult<T> : CallResult
    {
        public T Data { get; set; }
    }
}
