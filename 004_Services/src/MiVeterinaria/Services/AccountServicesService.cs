using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// The account flow the account screen drives: verify the owner's email, pick or create the
    /// business and branch and make this machine its primary, then turn on the chosen services.
    /// </summary>
    public interface IAccountServicesFlow
    {
        /// <summary>The verified owner (normalized email), or null.</summary>
        string Owner { get; }
        string OwnerMask { get; }
        /// <summary>This machine's current link, or null.</summary>
        CloudReply Linked { get; }
        /// <summary>Mails a code to the owner; returns the masked address.</summary>
        string RequestCode(string email);
        /// <summary>Checks the code mailed by RequestCode; returns the owner.</summary>
        string VerifyCode(string code);
        IReadOnlyList<CloudBusiness> ListBusinesses();
        /// <summary>
        /// purpose "existing": business and branch are ids; "new-business": both are new names;
        /// "new-branch": business id and a new branch name. Makes this machine the branch's primary.
        /// </summary>
        CloudReply Link(string business, string branch, string purpose, string localPassword);
        /// <summary>Turns on what the choices ask for (recovery, cloud backup, reports, transfers) for the verified owner.</summary>
        Task EnableServices(EmailServicesSetupDraft choices, string localPassword);
    }

    /// <summary>Presets the first-run wizard gives the account screen.</summary>
    public sealed class AccountServicesDefaults
    {
        public string Branch { get; set; }
        /// <summary>"existing", "new-business", "new-branch" or null (the user chooses).</summary>
        public string BranchPurpose { get; set; }
        public bool NeedsLocalPassword { get; set; }
        public string Summary { get; set; }
    }

    public sealed class AccountServicesService : IAccountServicesFlow
    {
        readonly IDbConnectionFactory factory; readonly AppSession session; readonly AuthService auth; readonly ConfiguracionService config;
        readonly EmailAccessService access; readonly EmailReportService reports; readonly CloudBackupService cloud; readonly Action<int?, string> audit;
        Func<string, string, Task> transfers;
        string pendiente; AccessAnswer verificado;

        /// <summary>transfers may be null and be given later with ConfigureTransfers.</summary>
        public AccountServicesService(IDbConnectionFactory factory, AppSession session, AuthService auth, ConfiguracionService config, EmailAccessService access, EmailReportService reports, CloudBackupService cloud, Func<string, string, Task> transfers, Action<int?, string> audit)
        {
            this.factory = factory; this.session = session; this.auth = auth; this.config = config; this.access = access;
            this.reports = reports; this.cloud = cloud; this.transfers = transfers; this.audit = audit;
        }

        public Action<string, string> AccountVerified { get; set; }

        /// <summary>habilitar(owner, authority) turns transfers on with the owner's one-time permission.</summary>
        public void ConfigureTransfers(Func<string, string, Task> habilitar) => transfers = habilitar;

        public string Owner => Vigente() ? verificado.Email : null;
        public string OwnerMask => Vigente() ? verificado.Mask : null;
        public CloudReply Linked => cloud.State();

        public string RequestCode(string email)
        {
            var correo = EmailAccessService.NormalizeEmail(email);
            var mask = access.RequestCode(correo);
            pendiente = correo; verificado = null;
            audit(session.UsuarioActual?.Id, "Código de verificación de la cuenta enviado a " + mask);
            return mask;
        }

        public string VerifyCode(string code)
        {
            if (pendiente == null) throw new InvalidOperationException("Pide primero el código de verificación.");
            verificado = access.VerifyCode(pendiente, code);
            audit(session.UsuarioActual?.Id, "Correo del dueño verificado: " + verificado.Mask);
            AccountVerified?.Invoke(verificado.Email, verificado.Mask);
            return verificado.Email;
        }

        public IReadOnlyList<CloudBusiness> ListBusinesses() => cloud.Businesses(Token());

        public CloudReply Link(string business, string branch, string purpose, string localPassword)
        {
            var token = Token();
            var usuario = Confirm(localPassword);
            if (!cloud.LocalData) throw new InvalidOperationException("Vincula la sucursal desde la computadora principal, la que guarda los datos.");
            if (purpose != "existing") branch = Name(branch, "Escribe el nombre de la sucursal (máximo 100 caracteres), por ejemplo Centro.");
            if (purpose == "new-business") business = Name(business, "Escribe el nombre del negocio (máximo 150 caracteres).", 150);
            var r = cloud.Link(token, verificado.Email, purpose, business, branch);
            config.Recargar();
            audit(usuario, "Autorizó este equipo como principal de " + r.Branch.Business + " · " + r.Branch.Name + " con " + verificado.Mask);
            return r;
        }

        public async Task EnableServices(EmailServicesSetupDraft choices, string localPassword)
        {
            var token = Token();
            if (choices == null) throw new ArgumentNullException(nameof(choices));
            if (choices.Email != verificado.Email) throw new InvalidOperationException("Los servicios se activan con el correo verificado: " + verificado.Mask);
            var usuario = Confirm(localPassword);
            var s = cloud.State();
            if ((choices.Cloud || choices.Reports || choices.Transfers) && (s == null || !cloud.IsPrimary)) throw new InvalidOperationException("Vincula primero esta computadora como principal de su sucursal.");
            if (choices.Recovery)
            {
                access.EnableRecovery(verificado);
                audit(usuario, "Autorizó la recuperación de acceso con " + verificado.Mask);
            }
            if (choices.Cloud)
            {
                cloud.EnableBackup();
                audit(usuario, "Autorizó el respaldo en la nube de " + s.Branch.Name);
            }
            if (choices.Reports)
            {
                reports.Register(new EmailReportSetupDraft(verificado.Email, s.Branch.Name));
                var r = reports.Settings();
                r.Enabled = true; r.Cuts = choices.Cuts; r.Daily = choices.Daily; r.Weekly = choices.Weekly; r.Alerts = choices.Alerts; r.Hour = choices.Hour;
                reports.Save(r);
                audit(usuario, "Autorizó los informes por correo de " + s.Branch.Name + " a " + verificado.Mask);
            }
            if (choices.Transfers)
            {
                if (transfers == null) throw new InvalidOperationException("Los traspasos no están disponibles en este equipo.");
                await transfers(verificado.Email, cloud.Authorize(token, "traspasos")).ConfigureAwait(false);
                audit(usuario, "Autorizó los traspasos de " + s.Branch.Name + " con " + verificado.Mask);
            }
            config.Guardar(EmailServicesSetupDraft.StateKey, "activado");
            config.Recargar();
        }

        bool Vigente()
        {
            DateTime vence;
            return verificado != null && DateTime.TryParse(verificado.ExpiresUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out vence) && vence.ToUniversalTime() > DateTime.UtcNow;
        }

        string Token() => Vigente() ? verificado.OwnerToken : throw new InvalidOperationException("Verifica de nuevo el correo del dueño.");

        /// <summary>The signed-in user, after the local password and the permission are checked; authorisations are audited under it.</summary>
        int Confirm(string localPassword)
        {
            var u = session.UsuarioActual ?? throw new UnauthorizedAccessException("Inicia sesión para configurar la cuenta.");
            if (!session.TienePermiso(Permisos.ConfiguracionEditar)) throw new UnauthorizedAccessException("Necesitas permiso para configurar la cuenta y sucursales.");
            if (auth.Login(u.NombreUsuario, localPassword ?? "") == null) throw new UnauthorizedAccessException("La contraseña local no es correcta.");
            return u.Id;
        }

        static string Name(string value, string error, int max = 100)
        {
            var v = (value ?? "").Trim();
            if (v.Length == 0 || v.Length > max || v.Any(char.IsControl)) throw new ArgumentException(error);
            return v;
        }
    }
}

namespace MiVeterinaria
{
    /// <summary>
    /// How the account screen ended. In namespace MiVeterinaria so the first-run wizard
    /// (MiVeterinaria.UI.Forms) names it without a using.
    /// </summary>
    public enum AccountServicesFinish { Completed, Skipped, Closed }
}
