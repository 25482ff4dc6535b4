using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Kodomo.Access;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Services.Security;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// The owner's email, proved by a code the access service mails: for the account flow
    /// (purpose "cuenta") and for access recovery at sign-in (purpose "recuperacion"). Every answer
    /// must carry a valid signature of the pinned server key and echo this request's nonce,
    /// machine and email, so nothing else can pass for the server.
    /// </summary>
    public sealed class EmailAccessService
    {
        public const string EmailKey = "acceso.correo", AccountKey = "acceso.cuenta-id", RecoveryKey = "acceso.recuperacion";
        readonly IDbConnectionFactory factory; readonly AuthService auth; readonly AppSession session; readonly ConfiguracionService config;
        readonly EmailAccessClient client; readonly string machine, modulus, exponent, fingerprint;
        readonly ConcurrentQueue<AccessRequest> avisos = new ConcurrentQueue<AccessRequest>();
        int enviando;

        public EmailAccessService(IDbConnectionFactory factory, AuthService auth, AppSession session, ConfiguracionService config, EmailAccessClient client, string machineCode, string srvModulus, string srvExponent, string srvFingerprint)
        {
            this.factory = factory; this.auth = auth; this.session = session; this.config = config; this.client = client;
            machine = machineCode; modulus = srvModulus; exponent = srvExponent; fingerprint = srvFingerprint;
        }

        /// <summary>Trimmed and lowercased; throws ArgumentException when it is not a plain address.</summary>
        public static string NormalizeEmail(string email)
        {
            var e = (email ?? "").Trim().ToLowerInvariant();
            try
            {
                if (e.Length == 0 || e.Length > 254 || e.IndexOf('@') <= 0 || e.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) || new MailAddress(e).Address != e) throw new FormatException();
            }
            catch (Exception x) when (x is FormatException || x is ArgumentException) { throw new ArgumentException("Escribe un correo válido al que tengas acceso."); }
            return e;
        }

        public string RecoveryEmail => config.GetBool(RecoveryKey, false) ? config.Get(EmailKey, "") : "";
        public bool RecoveryEnabled => RecoveryEmail.Length > 0;

        /// <summary>Mails a code to the owner; returns the masked address.</summary>
        public string RequestCode(string email) => Call("codigo", "cuenta", NormalizeEmail(email), null).Mask;

        /// <summary>The verified owner: account id and a short-lived owner token for the account service.</summary>
        public AccessAnswer VerifyCode(string email, string code) => Call("verificar", "cuenta", NormalizeEmail(email), (code ?? "").Trim());

        /// <summary>Sign-in may then recover access through this owner's email.</summary>
        public void EnableRecovery(AccessAnswer owner)
        {
            if (!session.TienePermiso(Permisos.ConfiguracionEditar)) throw new UnauthorizedAccessException("Necesitas permiso para configurar el equipo.");
            if (owner?.Purpose != "cuenta" || string.IsNullOrEmpty(owner.AccountId)) throw new InvalidOperationException("Verifica primero el correo del dueño.");
            config.Guardar(EmailKey, owner.Email);
            config.Guardar(AccountKey, owner.AccountId);
            config.Guardar(RecoveryKey, "1");
            Queue(owner.Email, "Recuperación de acceso activada", "La recuperación de acceso por este correo quedó activada en el equipo " + machine + " (" + session.UsuarioActual?.NombreUsuario + ").");
        }

        /// <summary>Sign-in's "forgot my password": mails a recovery code to the owner; returns the masked address.</summary>
        public string RequestRecovery()
        {
            if (!RecoveryEnabled) throw new InvalidOperationException("La recuperación de acceso no está activada en este equipo.");
            return Call("codigo", "recuperacion", RecoveryEmail, null).Mask;
        }

        /// <summary>
        /// Checks the recovery code with the server for an active user and tells the owner. The new
        /// password is then set through PasswordRecoveryService.
        /// </summary>
        public void VerifyRecovery(string usuario, string code)
        {
            if (!RecoveryEnabled) throw new InvalidOperationException("La recuperación de acceso no está activada en este equipo.");
            var u = new UsuarioRepository(factory).ObtenerPorNombreUsuario((usuario ?? "").Trim());
            if (u == null || !u.Activo) throw new ArgumentException("Ese usuario no existe o está desactivado.");
            Call("verificar", "recuperacion", RecoveryEmail, (code ?? "").Trim());
            Queue(RecoveryEmail, "Se restableció una contraseña", "Se autorizó restablecer la contraseña del usuario " + u.NombreUsuario + " en el equipo " + machine + " el " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ". Si no fuiste tú, revisa el acceso de tus equipos.");
        }

        /// <summary>
        /// Sends the queued notices to the owner in the background (called on the UI thread). A
        /// notice the server refuses is dropped; a network failure keeps it for the next call.
        /// </summary>
        public void FlushNotifications()
        {
            if (avisos.IsEmpty || Interlocked.Exchange(ref enviando, 1) == 1) return;
            Task.Run(() =>
            {
                try
                {
                    AccessRequest a;
                    while (avisos.TryPeek(out a))
                    {
                        try { Call("avisos", "aviso", a.Email, null, a.Subject, a.Text); }
                        catch (InvalidOperationException) { }
                        catch (InvalidDataException) { }
                        avisos.TryDequeue(out a);
                    }
                }
                catch (Exception) { }
                finally { Interlocked.Exchange(ref enviando, 0); }
            });
        }

        void Queue(string email, string subject, string text) => avisos.Enqueue(new AccessRequest { Email = email, Subject = subject, Text = text });

        AccessAnswer Call(string route, string purpose, string email, string code, string subject = null, string text = null)
        {
            var nonce = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
            var n = BitConverter.ToString(nonce).Replace("-", "").ToLowerInvariant();
            var a = Verify(client.Send(route, new AccessRequest { Email = email, Machine = machine, Purpose = purpose, Code = code, Nonce = n, Subject = subject, Text = text }));
            if (a.Operation != route || a.Purpose != purpose || a.Email != email || a.Machine != machine || a.Nonce != n)
                throw new InvalidDataException("La respuesta del servicio de acceso no corresponde a esta solicitud.");
            return a;
        }

        AccessAnswer Verify(AccessSignedReply reply)
        {
            var key = new RSAParameters { Modulus = Convert.FromBase64String(modulus), Exponent = Convert.FromBase64String(exponent) };
            using (var sha = SHA256.Create())
                if (!string.Equals(BitConverter.ToString(sha.ComputeHash(key.Modulus)).Replace("-", ""), fingerprint, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("La clave del servidor de acceso no coincide con su huella.");
            var datos = Encoding.UTF8.GetBytes(reply.Payload ?? "");
            byte[] firma;
            try { firma = Convert.FromBase64String(reply.Signature ?? ""); } catch (FormatException) { firma = new byte[0]; }
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(key);
                if (datos.Length == 0 || firma.Length == 0 || !rsa.VerifyData(datos, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new InvalidDataException("La respuesta del servicio de acceso no tiene una firma válida.");
            }
            return WireJson.Decode<AccessAnswer>(datos);
        }
    }
}
