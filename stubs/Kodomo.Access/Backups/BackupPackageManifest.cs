// Stand-in for the maker's Kodomo.Access client library, written only from this program's calls.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Kodomo.Access.Backups
{
    /// <summary>manifest.json of a full backup package (written with Kodomo.Access.WireJson).</summary>
    [DataContract]
    public sealed class BackupPackageManifest
    {
        /// <summary>PRAGMA user_version of the packaged database.</summary>
        [DataMember(Name = "schema")] public int Schema { get; set; }
        /// <summary>Creation time, round-trip ("o") format.</summary>
        [DataMember(Name = "createdUtc")] public string CreatedUtc { get; set; }
        [DataMember(Name = "files")] public List<BackupPackageFile> Files { get; set; }
        /// <summary>What must be set up again after a restore.</summary>
        [DataMember(Name = "reconfigure")] public List<string> Reconfigure { get; set; }
        /// <summary>True for a local full copy that belongs to no cloud account.</summary>
        [DataMember(Name = "localOnly")] public bool LocalOnly { get; set; }
        [DataMember(Name = "databaseId")] public string DatabaseId { get; set; }
        [DataMember(Name = "accountId")] public string AccountId { get; set; }
        [DataMember(Name = "businessId")] public string BusinessId { get; set; }
        [DataMember(Name = "branchId")] public string BranchId { get; set; }
    }

    /// <summary>One file of the package: relative path with "/", size and lowercase hex SHA-256.</summary>
    [DataContract]
    public sealed class BackupPackageFile
    {
        [DataMember(Name = "path")] public string Path { get; set; }
        [DataMember(Name = "bytes")] public long Bytes { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
    }
}
