// Stand-in for the maker's Kodomo.Access client library, written only from this program's calls.
using System.Threading;
using System.Threading.Tasks;

namespace Kodomo.Access.Transfers
{
    public interface ITransferClient
    {
        /// <summary>
        /// Sends one request to a transfers route with the device token and, when not empty, the epoch.
        /// </summary>
        Task<TransferReply> RequestAsync(string route, string token, object data, string epoch, CancellationToken cancellation = default(CancellationToken));
    }
}
