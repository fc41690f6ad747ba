using System;

namespace NordelixArasCommon
{
    /// <summary>
    /// Base of the project's own exceptions; detail is extra text kept beside the message.
    /// </summary>
    [Serializable]
    public class NordelixException : Exception
    {
        public NordelixException(string message, string detail)
            : base(message)
        {
            Detail = detail;
        }

        public NordelixException(string message, string detail, Exception innerException)
            : base(message, innerException)
        {
            Detail = detail;
        }

        public string Detail { get; }
    }

    /// <summary>
    /// A failure of a session or client step. InternalResponseString carries the server's answer
    /// where one is known, and callers write it in place of their own fault text.
    /// </summary>
    [Serializable]
    public class NordelixClientSessionException : NordelixException
    {
        public NordelixClientSessionException(string message)
            : this(message, null, null)
        {
        }

        public NordelixClientSessionException(string message, Exception innerException, string internalResponseString)
            : base(message, "", innerException)
        {
            InternalResponseString = internalResponseString;
        }

        public string InternalResponseString { get; }
    }
}
