/*
 * Runs the start-up sequence on the UI thread and returns as soon as any step is cancelled. The
 * licence check can open activation. A missing database file leads to an installation choice,
 * which can restore a backup first. Only after these steps are the services built, the theme
 * applied and branch stock started. A pending first run opens the wizard; otherwise the user signs
 * in. The main window then runs in a loop, so signing out goes back to sign-in within the same
 * process. Branch stock and automatic sync are stopped in the finally block however the loop ends.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MiVeterinaria.Data;
using MiVeterinaria.Services;
using MiVeterinaria.UI.Forms;

namespace MiVeterinaria.UI
{
    /// <summary>
    /// The start: licence, first use of this machine, the services, first-run wizard or sign-in,
    /// then the main window until it closes without asking to sign out.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Both handlers only show the message. Error ignores null, which the
            // UnhandledException cast gives when the thrown object is not an Exception.
            Application.ThreadException += (_, e) => Error(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Error(e.ExceptionObject as Exception);

            var licencia = new LicenseService();
            if (!licencia.Estado().PuedeUsar)
            {
                using (var f = new ActivacionForm(licencia))
                    if (f.ShowDialog() != DialogResult.OK) return;
                // The state is read again after the dialog, because an OK result alone does not
                // show that the licence is now usable.
                if (!licencia.Estado().PuedeUsar) return;
            }

            // Both flags stay false when the database file already exists. When recuperada is
            // true, the new-version notice is silenced in the same way as on a first run.
            bool agregarSucursal = false, recuperada = false;
            if (!File.Exists(AppPaths.DatabasePath))
                using (var eleccion = new InstallationChoiceForm())
                {
                    if (eleccion.ShowDialog() != DialogResult.OK) return;
                    // The backup goes into the empty data folder before anything opens the database.
                    if (eleccion.Recover)
                        using (var recuperar = new RecuperarSucursalForm())
                            if (recuperar.ShowDialog() != DialogResult.OK) return;
                    agregarSucursal = eleccion.AddBranch;
                    recuperada = eleccion.Recover;
                }

            AppServices s;
            try { s = AppServices.Crear(); }
            catch (Exception ex) { Error(ex); return; }
            // The theme name comes from stored configuration, with "azul" as the default. It is
            // applied before any form in the block below is created.
            UiTheme.Aplicar(s.Config.Get("ui.tema", "azul"));
            s.IniciarStockSucursales();
            try
            {
                bool primeraVez = new FirstRunService(s.Factory).Pendiente;
                if (primeraVez)
                {
                    using (var asistente = new AsistenteInicialForm(s, null, agregarSucursal))
                        if (asistente.ShowDialog() != DialogResult.OK || !s.Session.Autenticado) return;
                }
                else if (!IniciarSesion(s)) return;
                Avisos(s, primeraVez || recuperada);
                while (true)
                {
                    var principal = new ConsultasForm(s);
                    // A new ConsultasForm is built on each pass. The update service is started
                    // against it before Application.Run blocks until the window closes.
                    s.Actualizaciones.Start(principal);
                    Application.Run(principal);
                    // Closing the window without a sign-out request ends the loop. A cancelled
                    // sign-in after a sign-out also ends it.
                    if (!principal.CerrarSesionSolicitado) break;
                    s.Session.Cerrar();
                    if (!IniciarSesion(s)) break;
                }
                s.Actualizaciones.Stop();
                // An error while launching after close is shown, and the finally cleanup still
                // runs.
                try { s.Actualizaciones.LaunchAfterClose(); } catch (Exception ex) { Error(ex); }
            }
            finally
            {
                // Once the services exist, this runs even when the wizard or sign-in is cancelled,
                // so branch stock started above is closed on every exit from the try.
                s.CerrarStockSucursales();
                s.Sync.DetenerAuto();
            }
        }

        private static bool IniciarSesion(AppServices s)
        {
            using (var login = new LoginForm(s)) return login.ShowDialog() == DialogResult.OK && s.Session.Autenticado;
        }

        // After sign-in: a failed automatic backup for whoever may manage backups, and a new
        // version's notice once (a new installation has nothing new to tell).
        private static void Avisos(AppServices s, bool primeraVez)
        {
            if (s.ErrorRespaldoAutomatico != null && s.Session.TienePermiso("respaldo.administrar"))
                MessageBox.Show(s.ErrorRespaldoAutomatico, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            var novedades = new WhatsNewService(AppPaths.RaizLocal);
            if (novedades.ShouldShow(s.Actualizaciones.Current))
            {
                if (!primeraVez) MessageBox.Show("Mi Veterinaria se actualizó a la versión " + s.Actualizaciones.Current.ToString(3) + ".", "Novedades", MessageBoxButtons.OK, MessageBoxIcon.Information);
                novedades.MarkSeen(s.Actualizaciones.Current);
            }
        }

        private static void Error(Exception ex)
        {
            if (ex != null) MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
