/*
 * Builds the application's services over a throwaway test database and gives tests helpers for
 * driving screens. Crear builds the services and ConDuena builds on it, running the first-run
 * setup and signing the owner in. The services share one connection factory, one AppSession and
 * several repository instances, so anything a test writes through one service is visible to the
 * others. The remaining helpers reach a screen's private members, read a PDF's text from an
 * external process, and run code on an STA thread with a bounded wait.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Printing;
using MiVeterinaria.Services;
using MiVeterinaria.UI;
using Xunit;

namespace MiVeterinaria.Tests
{
    public static class AppDePrueba
    {
        // The services the screens use, built as AppServices.Crear builds them but over the test
        // database: Crear itself opens the machine's data folder and starts the cloud, e-mail and
        // sync timers. The setters are private, hence reflection.
        public static AppServices Crear(BaseDePrueba db)
        {
            var s = new AppServices();
            // GetProperty finds the property by name; a misspelled name gives null and SetValue
            // then throws, so a typo fails the test at construction instead of leaving a service
            // unset.
            void Poner(string propiedad, object valor) => typeof(AppServices).GetProperty(propiedad).SetValue(s, valor);
            var f = db.Factory;
            // Kept in locals because several services get the same instance: usuariosRepo goes to
            // Auth, Usuarios, the Consultas permission check, Laboratorio, Recetas and
            // Recuperacion, and ventasRepo goes to Ventas, Reportes and Sync.
            var usuariosRepo = new UsuarioRepository(f);
            var productosRepo = new ProductoRepository(f);
            var ventasRepo = new VentaRepository(f);
            var mascotasRepo = new MascotaRepository(f);
            var serviciosRepo = new ServicioVetRepository(f);
            var traspasosRepo = new TraspasoRepository(f);
            var printer = new ThermalTicketPrinter();
            var config = new ConfiguracionService(new ConfiguracionRepository(f));
            var auth = new AuthService(usuariosRepo);
            // Built ahead of the setters because Consultas also receives this same VentaService.
            var ventas = new VentaService(ventasRepo, productosRepo, config, printer);
            // One session is shared by the Consultas check, Laboratorio, Recetas, CorreoAcceso and
            // the Session property, so signing in through s.Session changes what all of them see.
            var session = new AppSession();
            Poner("Factory", f);
            Poner("Printer", printer);
            Poner("Config", config);
            Poner("Auth", auth);
            Poner("Usuarios", new UsuarioService(usuariosRepo));
            Poner("Productos", new ProductoService(productosRepo, new CategoriaRepository(f), new InventarioRepository(f)));
            Poner("Caja", new CajaService(new CajaRepository(f)));
            Poner("Ventas", ventas);
            Poner("Reportes", new ReporteService(ventasRepo, config));
            Poner("Proveedores", new ProveedorService(new ProveedorRepository(f)));
            Poner("Compras", new CompraService(new CompraRepository(f)));
            Poner("Pendientes", new PendienteService(new PendienteRepository(f)));
            Poner("Clientes", new ClienteService(new ClienteRepository(f)));
            Poner("ServiciosVet", new ServicioVetService(serviciosRepo));
            Poner("Mascotas", new MascotaService(mascotasRepo));
            // The lambda is evaluated on each call, not here: it gives false while nobody is
            // signed in, and otherwise reads the current user's permissions from the database each
            // time.
            Poner("Consultas", new ConsultaService(new ConsultaRepository(f), mascotasRepo, serviciosRepo, ventas,
                () => session.UsuarioActual != null && usuariosRepo.ObtenerPermisos(session.UsuarioActual.Id).Contains(Permisos.ConsultasGestionar)));
            Poner("Vacunas", new VacunaService(new VacunaRepository(f)));
            Poner("Citas", new CitaService(new CitaRepository(f)));
            Poner("Veterinarios", new VeterinarioService(new VeterinarioRepository(f)));
            Poner("Sync", new SyncService(config, productosRepo, new InventarioRemotoRepository(f), new ExpedienteRemotoRepository(f), traspasosRepo, ventasRepo));
            Poner("Traspasos", new TraspasoService(traspasosRepo, productosRepo, config));
            Poner("Promociones", new PromocionService(new PromocionRepository(f)));
            // Backup receives the database file path rather than the factory.
            Poner("Backup", new BackupService(db.Ruta));
            Poner("Mantenimiento", new MantenimientoService(new MantenimientoRepository(f)));
            Poner("Auditoria", new AuditoriaService(new AuditoriaRepository(f)));
            Poner("Session", session);
            Poner("Laboratorio", new LaboratorioService(new LaboratorioRepository(f), usuariosRepo, session));
            Poner("Recetas", new RecetaService(new RecetaRepository(f), usuariosRepo, session));
            Poner("Recuperacion", new PasswordRecoveryService(usuariosRepo, auth, config));
            // The device name is a fixed test value; the key values come from the licensing
            // settings class.
            Poner("CorreoAcceso", new EmailAccessService(f, auth, session, config, new EmailAccessClient(), "EQUIPO-PRUEBA", MiVeterinaria.Licensing.ServerKeySettings.RsaModulus, MiVeterinaria.Licensing.ServerKeySettings.RsaExponent, MiVeterinaria.Licensing.ServerKeySettings.Fingerprint));
            // Runs last, on the fully assembled services, so every test starts after this
            // catalogue step has run.
            s.ServiciosVet.AsegurarCatalogoInicial();
            return s;
        }

        // The owner made by the first-run setup and signed in, as the start leaves her.
        public static AppServices ConDuena(BaseDePrueba db)
        {
            var s = Crear(db);
            // Setup writes the owner and business data through the factory, after Config was
            // already built.
            new FirstRunService(db.Factory).Completar("Dueña de prueba", "duena", "Clave-1234", "Veterinaria de prueba", "Calle 1", "555");
            // Reloaded so Config reflects the values the setup just stored rather than those read
            // before it ran.
            s.Config.Recargar();
            // Same user name and password as passed to Completar just above; changing one requires
            // changing the other.
            var duena = s.Auth.Login("duena", "Clave-1234");
            // The permissions are read for this user and stored in the shared session, which the
            // Consultas lambda and the other session users then see.
            s.Session.Iniciar(duena, s.Auth.ObtenerPermisos(duena.Id));
            return s;
        }

        // The text of a PDF, read by poppler's pdftotext.
        public static string TextoPdf(string ruta)
        {
            // The path is quoted so a temp path with spaces stays one argument; the output file
            // "-" makes pdftotext write to standard output.
            using (var p = Process.Start(new ProcessStartInfo("pdftotext", "\"" + ruta + "\" -") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 }))
            {
                // All output is read before WaitForExit; waiting first could block forever once
                // the pipe buffer fills.
                var texto = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return texto;
            }
        }

        // A screen's private field, and a call of its private method without arguments, as the
        // screen's own buttons reach them.
        public static T Campo<T>(object pantalla, string nombre) => (T)pantalla.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pantalla);
        /// <summary>
        /// NonPublic | Instance finds only members declared on the runtime type. A wrong name gives
        /// null and a NullReferenceException, and an exception inside the invoked method arrives
        /// wrapped in a TargetInvocationException.
        /// </summary>
        public static object Llamar(object pantalla, string metodo) => pantalla.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pantalla, null);

        // WinForms needs a single-threaded apartment; a screen that opens a modal message box
        // while loading would wait forever, so the wait is bounded.
        public static void EnSta(Action cuerpo)
        {
            Exception error = null;
            // The body's exception is caught on the worker thread, because an exception left
            // unhandled there would not reach the test. IsBackground keeps a stuck thread from
            // holding the process open after the timeout.
            var hilo = new Thread(() => { try { cuerpo(); } catch (Exception ex) { error = ex; } }) { IsBackground = true };
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            // If Join times out, the assertion fails before any captured error is looked at.
            Assert.True(hilo.Join(TimeSpan.FromMinutes(3)), "Una pantalla se quedó esperando (¿un cuadro de mensaje al abrir?).");
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace of the
            // screen's exception.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
