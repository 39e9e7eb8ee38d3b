// Stand-in for the device-programmer host framework: the exception the algorithms throw to fail a
// job. Written from its callers; the host's own assembly is not available here.
using System;
using AlgoFoundation;

namespace ViperExceptions
{
    /// <summary>
    /// A job failure with the host's error code.
    /// </summary>
    [Serializable]
    public class ViperException : Exception
    {
        public ErrorCodes ErrorCode { get; }

        public ViperException(ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
