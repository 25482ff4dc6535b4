// Stand-in for the maker's Kodomo.Access client library, written only from this program's calls.
using System.Runtime.Serialization;

namespace Kodomo.Access.BranchStock
{
    /// <summary>A search of the other branches' stock: name, barcode or SKU text.</summary>
    [DataContract]
    public sealed class StockQuery
    {
        [DataMember(Name = "text")] public string Text { get; set; }
        /// <summary>True to match the code (barcode/SKU) exactly instead of searching by text.</summary>
        [DataMember(Name = "exactCode")] public bool ExactCode { get; set; }
    }
}
