// Stand-in for the maker's Kodomo.Access client library, written only from this program's calls.
namespace Kodomo.Access.Reports
{
    /// <summary>The key pair this principal signs report requests with.</summary>
    public interface IReportIdentity
    {
        bool Exists { get; }
        void Create();
        void Retire();
        /// <summary>Public modulus, base64.</summary>
        string Modulus { get; }
        /// <summary>Public exponent, base64.</summary>
        string Exponent { get; }
        string ClientId { get; }
        SignedRequest Sign<T>(string operation, T payload);
    }
}
