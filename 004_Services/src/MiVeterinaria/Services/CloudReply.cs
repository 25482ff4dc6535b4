using System.Runtime.Serialization;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// The link of this machine to the cloud account, as the cloud answers it and as
    /// CloudBackupService keeps it: the account, this device's token and id, and its branch.
    /// </summary>
    [DataContract]
    public sealed class CloudReply
    {
        [DataMember(Name = "accountId")] public string AccountId { get; set; }
        [DataMember(Name = "deviceToken")] public string DeviceToken { get; set; }
        [DataMember(Name = "deviceId")] public string DeviceId { get; set; }
        [DataMember(Name = "branch")] public CloudBranch Branch { get; set; }
    }

    /// <summary>
    /// A branch of a business in the cloud. Generation goes up each time another machine
    /// becomes the branch's primary, so the replaced one stops being accepted.
    /// </summary>
    [DataContract]
    public sealed class CloudBranch
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "businessId")] public string BusinessId { get; set; }
        [DataMember(Name = "business")] public string Business { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "databaseId")] public string DatabaseId { get; set; }
        [DataMember(Name = "generation")] public int Generation { get; set; }
    }
}
