using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Kodomo.Access;
using Kodomo.Access.Backups;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Data;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Licensing;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// This machine's link to the cloud account (the nube.* settings) and its daily full backup.
    /// The link names the machine that made it, so a copy of the database restored or opened on
    /// another machine is not linked there. Only the machine that holds the data locally is the
    /// branch's primary; when the cloud answers 410 another machine has taken its place, so the
    /// device token is dropped and AfterPrimaryReplacement runs.
    /// </summary>
    public sealed class CloudBackupService
    {
        /// <summary>Proof of this machine's report identity (EmailReportService.CloudProof); EnsureReportPrimary registers it with the branch.</summary>
        public Func<string> ReportProof { get; set; }
        /// <summary>Runs when the cloud says another machine is now this branch's primary (EmailReportService.RetireForCloudTransfer).</summary>
        public Action AfterPrimaryReplacement { get; set; }

        const string AccountKey = "nube.cuenta-id", BusinessKey = "nube.negocio-id", BusinessNameKey = "nube.negocio", BranchKey = "nube.sucursal-id",
            BranchNameKey = "nube.sucursal", DatabaseKey = "nube.base-id", GenerationKey = "nube.generacion", DeviceKey = "nube.dispositivo-id",
            TokenKey = "nube.dispositivo-token", OwnerKey = "nube.dueno", BackupKey = "nube.respaldo", ConfirmedKey = "nube.respaldo-confirmado",
            ConfirmedUtcKey = "nube.respaldo-confirmado-utc", MachineKey = "nube.equipo";
        static readonly Lazy<string> Equipo = new Lazy<string>(MachineFingerprint.ObtenerCodigo);
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
        readonly IDbConnectionFactory factory; readonly string data, version, baseAddress; readonly bool localData;
        int ocupado; DateTime reintento; string pruebaRegistrada;

        /// <summary>Without an address, ServidoresNube.Nube + "/veterinaria-local-respaldos/api/v1/", read on each request.</summary>
        public CloudBackupService(IDbConnectionFactory factory, string dataDirectory, string appVersion, bool isLocalData, string baseAddress = null)
        { this.factory = factory; data = dataDirectory; version = appVersion; localData = isLocalData; this.baseAddress = baseAddress; }

        /// <summary>The link, or null when this database is not linked (or its device was replaced).</summary>
        public CloudReply State() => State(Read());

        static CloudReply State(Dictionary<string, string> k)
        {
            if (string.IsNullOrEmpty(Get(k, TokenKey)) || string.IsNullOrEmpty(Get(k, BranchKey)) || Get(k, MachineKey) != Equipo.Value) return null;
            int generacion; int.TryParse(Get(k, GenerationKey), out generacion);
            return new CloudReply
            {
                AccountId = Get(k, AccountKey), DeviceToken = Get(k, TokenKey), DeviceId = Get(k, DeviceKey),
                Branch = new CloudBranch { Id = Get(k, BranchKey), BusinessId = Get(k, BusinessKey), Business = Get(k, BusinessNameKey), Name = Get(k, BranchNameKey), DatabaseId = Get(k, DatabaseKey), Generation = generacion }
            };
        }

        public bool IsPrimary => localData && State() != null;
        internal bool LocalData => localData;
        /// <summary>The owner (normalized email) this link was made with; null when not linked.</summary>
        public string BoundAccount { get { var k = Read(); return State(k) == null ? null : Get(k, OwnerKey); } }

        /// <summary>
        /// True while this machine is the linked primary. The report proof, when there is one, is
        /// registered with the branch first (once per proof); a refusal gives false.
        /// </summary>
        public bool EnsureReportPrimary()
        {
            var s = State();
            if (!localData || s == null) return false;
            var proof = ReportProof?.Invoke();
            if (string.IsNullOrEmpty(proof) || proof == pruebaRegistrada) return true;
            try { Send<CloudReportProof>(HttpMethod.Post, "principal/informes", s.DeviceToken, Json(new CloudReportProof { Proof = proof })); }
            catch (Exception x) when (Fallo(x)) { return false; }
            pruebaRegistrada = proof;
            return true;
        }

        /// <summary>
        /// Once a day while linked with cloud backup on: a full package from BackupPackageService
        /// goes up and the day is recorded when the cloud confirms the same SHA-256. A failure
        /// waits 15 minutes before the next try.
        /// </summary>
        public void Tick()
        {
            if (Interlocked.Exchange(ref ocupado, 1) == 1) return;
            string carpeta = null;
            try
            {
                var k = Read(); var s = State(k); var hoy = DateTime.Now.ToString("yyyy-MM-dd");
                if (!localData || s == null || Get(k, BackupKey) != "1" || Get(k, ConfirmedKey) == hoy || DateTime.UtcNow < reintento) return;
                carpeta = Path.Combine(Path.GetTempPath(), "mivet-nube-" + Guid.NewGuid().ToString("N"));
                var zip = new BackupPackageService(data).Create(carpeta, new BackupPackageManifest { AccountId = s.AccountId, BusinessId = s.Branch.BusinessId, BranchId = s.Branch.Id, DatabaseId = s.Branch.DatabaseId });
                CloudBackupReceipt r;
                using (var archivo = File.OpenRead(zip))
                {
                    var body = new StreamContent(archivo);
                    body.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                    r = Send<CloudBackupReceipt>(HttpMethod.Put, "respaldos", s.DeviceToken, body);
                }
                if (!string.Equals(r.Sha256, BackupArchive.Digest(zip), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("La nube confirmó un archivo distinto del respaldo.");
                Save(new Dictionary<string, string> { { ConfirmedKey, hoy }, { ConfirmedUtcKey, r.ConfirmedUtc } });
            }
            catch (Exception) { reintento = DateTime.UtcNow.AddMinutes(15); }
            finally
            {
                if (carpeta != null) try { Directory.Delete(carpeta, true); } catch (IOException) { }
                Interlocked.Exchange(ref ocupado, 0);
            }
        }

        /// <summary>The owner's businesses and their branches (ownerToken from EmailAccessService.VerifyCode).</summary>
        public List<CloudBusiness> Businesses(string ownerToken) => Send<CloudBusinesses>(HttpMethod.Get, "negocios", ownerToken, null).Businesses ?? new List<CloudBusiness>();

        /// <summary>
        /// For a restore on a machine with no database yet: writes the branch's latest full package
        /// to zipPath and returns the account and branch it must match
        /// (BackupPackageService.PrepareRestore). Needs no database.
        /// </summary>
        public CloudReply DownloadLatest(string ownerToken, string branchId, string zipPath)
        {
            var negocios = Send<CloudBusinesses>(HttpMethod.Get, "negocios", ownerToken, null);
            var negocio = (negocios.Businesses ?? new List<CloudBusiness>()).FirstOrDefault(n => n.Branches != null && n.Branches.Any(b => b.Id == branchId)) ?? throw new ArgumentException("Elige una sucursal de tu cuenta.");
            var sucursal = negocio.Branches.First(b => b.Id == branchId);
            File.WriteAllBytes(zipPath, Send<byte[]>(HttpMethod.Get, "respaldos/ultimo?branchId=" + Uri.EscapeDataString(branchId), ownerToken, null));
            return new CloudReply { AccountId = negocios.AccountId, Branch = new CloudBranch { Id = sucursal.Id, BusinessId = negocio.Id, Business = negocio.Name, Name = sucursal.Name, DatabaseId = sucursal.DatabaseId } };
        }

        /// <summary>
        /// Makes this machine the primary of the branch (existing, or created with its business) and
        /// keeps the link. A new branch gets a fresh database id; an existing one must be this
        /// database's.
        /// </summary>
        internal CloudReply Link(string ownerToken, string owner, string purpose, string business, string branch)
        {
            var k = Read();
            var baseId = purpose == "existing" && !string.IsNullOrEmpty(Get(k, DatabaseKey)) ? Get(k, DatabaseKey) : Guid.NewGuid().ToString("N");
            var pide = new CloudLinkRequest { Purpose = purpose, DatabaseId = baseId, Machine = Equipo.Value };
            if (purpose == "new-business") { pide.BusinessName = business; pide.BranchName = branch; }
            else if (purpose == "new-branch") { pide.BusinessId = business; pide.BranchName = branch; }
            else if (purpose == "existing") { pide.BusinessId = business; pide.BranchId = branch; }
            else throw new ArgumentException("Elige cómo conectar esta sucursal.");
            var r = Send<CloudReply>(HttpMethod.Post, "equipos", ownerToken, Json(pide));
            if (r?.Branch == null || string.IsNullOrEmpty(r.DeviceToken)) throw new InvalidDataException("La nube no devolvió la sucursal vinculada.");
            Save(new Dictionary<string, string>
            {
                { AccountKey, r.AccountId }, { BusinessKey, r.Branch.BusinessId }, { BusinessNameKey, r.Branch.Business }, { BranchKey, r.Branch.Id },
                { BranchNameKey, r.Branch.Name }, { DatabaseKey, r.Branch.DatabaseId }, { GenerationKey, r.Branch.Generation.ToString() },
                { DeviceKey, r.DeviceId }, { TokenKey, r.DeviceToken }, { OwnerKey, owner }, { MachineKey, Equipo.Value }, { ConfirmedKey, "" }, { ConfirmedUtcKey, "" }
            });
            pruebaRegistrada = null;
            return r;
        }

        /// <summary>A one-time permission of the owner for a service of this branch (e.g. "traspasos").</summary>
        internal string Authorize(string ownerToken, string service)
        {
            var s = State() ?? throw new InvalidOperationException("Vincula primero esta sucursal.");
            return Send<CloudGrant>(HttpMethod.Post, "autorizaciones", ownerToken, Json(new CloudGrant { Service = service, BranchId = s.Branch.Id })).Token;
        }

        internal void EnableBackup() => Save(new Dictionary<string, string> { { BackupKey, "1" } });

        static bool Fallo(Exception x) => x is InvalidOperationException || x is HttpRequestException || x is TaskCanceledException || x is SerializationException || x is FormatException || x is InvalidDataException;

        static HttpContent Json<T>(T body)
        {
            var c = new ByteArrayContent(WireJson.Encode(body));
            c.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return c;
        }

        T Send<T>(HttpMethod method, string route, string token, HttpContent body)
        {
            var uri = new Uri(new Uri(baseAddress ?? ServidoresNube.Nube + "/veterinaria-local-respaldos/api/v1/"), route);
            if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http")) throw new InvalidOperationException("La cuenta de nube requiere HTTPS.");
            using (var pide = new HttpRequestMessage(method, uri) { Content = body })
            {
                pide.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                pide.Headers.UserAgent.ParseAdd("MiVeterinaria/" + version);
                using (var r = Http.SendAsync(pide).ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    var bytes = r.Content.ReadAsByteArrayAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    if (r.IsSuccessStatusCode) return typeof(T) == typeof(byte[]) ? (T)(object)bytes : WireJson.Decode<T>(bytes);
                    CloudError e = null;
                    try { e = WireJson.Decode<CloudError>(bytes); } catch (SerializationException) { } catch (FormatException) { }
                    if ((int)r.StatusCode == 410 && token == State()?.DeviceToken) Replaced();
                    throw new InvalidOperationException(e?.Message ?? "La nube respondió " + (int)r.StatusCode + ".");
                }
            }
        }

        /// <summary>Drops the device token (the ids stay, so this database still knows its branch) and tells the report service.</summary>
        void Replaced()
        {
            Save(new Dictionary<string, string> { { TokenKey, "" }, { DeviceKey, "" } });
            try { AfterPrimaryReplacement?.Invoke(); } catch (Exception) { }
        }

        Dictionary<string, string> Read()
        {
            using (var c = factory.CreateOpenConnection())
                return c.Query<(string clave, string valor)>("SELECT clave, valor FROM configuracion WHERE clave LIKE 'nube.%'").ToDictionary(x => x.clave, x => x.valor);
        }

        static string Get(Dictionary<string, string> k, string clave) { string v; return k.TryGetValue(clave, out v) ? v : null; }

        void Save(Dictionary<string, string> valores) => new ConfiguracionRepository(factory).GuardarVarios(valores.ToDictionary(v => v.Key, v => v.Value ?? ""));
    }

    [DataContract]
    public sealed class CloudBusiness
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "branches")] public List<CloudBranchSummary> Branches { get; set; }
    }

    /// <summary>A branch as the account screen lists it: whether a machine is its primary and its last confirmed backup.</summary>
    [DataContract]
    public sealed class CloudBranchSummary
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "hasPrimary")] public bool HasPrimary { get; set; }
        [DataMember(Name = "lastBackupUtc")] public string LastBackupUtc { get; set; }
        [DataMember(Name = "databaseId")] public string DatabaseId { get; set; }
    }

    [DataContract]
    sealed class CloudBusinesses
    {
        [DataMember(Name = "accountId")] public string AccountId { get; set; }
        [DataMember(Name = "businesses")] public List<CloudBusiness> Businesses { get; set; }
    }
    [DataContract] sealed class CloudError { [DataMember(Name = "message")] public string Message { get; set; } }
    [DataContract] sealed class CloudReportProof { [DataMember(Name = "proof")] public string Proof { get; set; } }

    [DataContract]
    sealed class CloudLinkRequest
    {
        [DataMember(Name = "purpose")] public string Purpose { get; set; }
        [DataMember(Name = "businessId")] public string BusinessId { get; set; }
        [DataMember(Name = "businessName")] public string BusinessName { get; set; }
        [DataMember(Name = "branchId")] public string BranchId { get; set; }
        [DataMember(Name = "branchName")] public string BranchName { get; set; }
        [DataMember(Name = "databaseId")] public string DatabaseId { get; set; }
        [DataMember(Name = "machine")] public string Machine { get; set; }
    }

    [DataContract]
    sealed class CloudGrant
    {
        [DataMember(Name = "service")] public string Service { get; set; }
        [DataMember(Name = "branchId")] public string BranchId { get; set; }
        [DataMember(Name = "token")] public string Token { get; set; }
        [DataMember(Name = "expiresUtc")] public string ExpiresUtc { get; set; }
    }

    [DataContract]
    sealed class CloudBackupReceipt
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        [DataMember(Name = "bytes")] public long Bytes { get; set; }
        [DataMember(Name = "confirmedUtc")] public string ConfirmedUtc { get; set; }
    }
}
