/*
 * Defines the JSON data contracts of the update feed. SignedUpdate is the envelope: a key id, a
 * payload string and a signature. UpdateRelease describes one release, including its product,
 * channel, version and minimum version, installer location, SHA-256 hash, byte size, notes, and
 * publish and expiry times stored as strings. Every member is marked IsRequired, so
 * deserialization with DataContract serializers fails when any field is absent.
 */
using System;
using System.Runtime.Serialization;

namespace MiVeterinaria.Services.Updates
{
    [DataContract]
    public sealed class SignedUpdate
    {
        [DataMember(Name = "keyId", IsRequired = true)] public string KeyId { get; set; }
        [DataMember(Name = "payload", IsRequired = true)] public string Payload { get; set; }
        [DataMember(Name = "signature", IsRequired = true)] public string Signature { get; set; }
    }

    [DataContract]
    public sealed class UpdateRelease
    {
        [DataMember(Name = "schema", IsRequired = true)] public int Schema { get; set; }
        [DataMember(Name = "productId", IsRequired = true)] public string ProductId { get; set; }
        [DataMember(Name = "channel", IsRequired = true)] public string Channel { get; set; }
        [DataMember(Name = "version", IsRequired = true)] public string Version { get; set; }
        [DataMember(Name = "minimumVersion", IsRequired = true)] public string MinimumVersion { get; set; }
        [DataMember(Name = "installerUrl", IsRequired = true)] public string InstallerUrl { get; set; }
        [DataMember(Name = "sha256", IsRequired = true)] public string Sha256 { get; set; }
        /// <summary>
        /// UpdateClient compares this value with the response Content-Length and uses it as the
        /// exact copy limit when downloading the installer.
        /// </summary>
        [DataMember(Name = "size", IsRequired = true)] public long Size { get; set; }
        [DataMember(Name = "notes", IsRequired = true)] public string Notes { get; set; }
        [DataMember(Name = "publishedUtc", IsRequired = true)] public string PublishedUtc { get; set; }
        [DataMember(Name = "expiresUtc", IsRequired = true)] public string ExpiresUtc { get; set; }
    }
}
