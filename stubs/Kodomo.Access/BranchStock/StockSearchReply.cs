// Stand-in for the maker's Kodomo.Access client library, written only from this program's calls.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Kodomo.Access.BranchStock
{
    /// <summary>The answer to a <see cref="StockQuery"/>: matching rows and an optional notice.</summary>
    [DataContract]
    public sealed class StockSearchReply
    {
        [DataMember(Name = "rows")] public List<StockSearchRow> Rows { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
    }

    /// <summary>One product's stock in one other branch. UpdatedUtc is ISO-8601 UTC text.</summary>
    [DataContract]
    public sealed class StockSearchRow
    {
        [DataMember(Name = "branchId")] public string BranchId { get; set; }
        [DataMember(Name = "branchName")] public string BranchName { get; set; }
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "stock")] public decimal Stock { get; set; }
        [DataMember(Name = "price")] public decimal Price { get; set; }
        [DataMember(Name = "updatedUtc")] public string UpdatedUtc { get; set; }
    }
}
