// Stand-in for the maker's Kodomo.Access client library, written only from this program's calls.
using System;

namespace Kodomo.Access.Transfers
{
    /// <summary>A transfers request the server answered with an error status.</summary>
    public sealed class TransferRequestException : Exception
    {
        public TransferRequestException(int status, string message, string code) : base(message)
        {
            Status = status;
            Code = code;
        }

        /// <summary>HTTP status code.</summary>
        public int Status { get; }

        /// <summary>Machine-readable error code from the reply, or null.</summary>
        public string Code { get; }
    }
}
