using System.Collections.Generic;
using System.Threading.Tasks;
using Kodomo.Access.Transfers;
using MiVeterinaria.Services;

namespace MiVeterinaria.UI.Transfers
{
    /// <summary>What the branch screens read: this primary's transfer state and the business's branch directory.</summary>
    public interface ITransferBranchWorkspace
    {
        TransferStatus State();
        Task<List<TransferPeer>> DirectoryAsync();
    }

    /// <summary>The workspace over the application's cloud transfers (AppServices.TraspasosNube).</summary>
    public sealed class TransferWorkspaceAdapter : ITransferBranchWorkspace
    {
        private readonly AppServices s;
        public TransferWorkspaceAdapter(AppServices s) { this.s = s; }
        public TransferStatus State() => s.TraspasosNube.State();
        public Task<List<TransferPeer>> DirectoryAsync() => s.TraspasosNube.DirectoryAsync();
    }
}
