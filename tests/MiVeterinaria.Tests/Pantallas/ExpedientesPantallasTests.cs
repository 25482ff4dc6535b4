/*
 * Each test runs inside AppDePrueba.EnSta, with a throwaway BaseDePrueba and the services from
 * AppDePrueba.ConDuena, and reaches the screens' private controls and methods by name. The first
 * test switches the thread to a comma-decimal culture, types point-decimal text into the weight
 * and temperature boxes, and calls Guardar. It then reads the saved records back through the
 * services. The second test points the sync URL at a loopback port where nothing listens, starts a
 * sync, and pumps messages until the sync button is enabled again. Only then does it read the
 * notice label.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;
using MiVeterinaria.UI.Forms;
using Xunit;

namespace MiVeterinaria.Tests.Pantallas
{
    // The pet and consultation record screens, and the search of other branches' records.
    public class ExpedientesPantallasTests
    {
        // Under a comma-decimal culture a weight or temperature typed with a point is still its
        // decimal value, in MascotaEditForm and in ExpedienteConsultaForm.
        [Fact]
        public void UnPesoConPuntoSeGuardaComoDecimalAunqueLaRegionUseComa()
        {
            AppDePrueba.EnSta(() =>
            {
                // es-ES uses the comma as its decimal mark, so parsing "12.5" by the current
                // culture would not give twelve and a half. The forms must still store 12.5.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("es-ES");
                using (var db = new BaseDePrueba())
                {
                    var s = AppDePrueba.ConDuena(db);
                    var cliente = s.Clientes.Crear(new Cliente { Nombre = "Ana López", Telefono = "555" });
                    var id = s.Mascotas.Crear(new Mascota { ClienteId = cliente, Nombre = "Firulais", Especie = "Perro", Tamano = "mediano" });
                    using (var f = new MascotaEditForm(s, s.Mascotas.ObtenerPorId(id)))
                    {
                        AppDePrueba.Campo<TextBox>(f, "_peso").Text = "12.5";
                        AppDePrueba.Llamar(f, "Guardar");
                    }
                    // The weight is read back from storage, not from the form, so the assertion
                    // checks what Guardar actually wrote.
                    Assert.Equal(12.5m, s.Mascotas.ObtenerPorId(id).Peso);

                    // The consultation uses the first service that Listar(true) returns, and the
                    // signed-in owner as its user.
                    var consulta = s.Consultas.Crear(id, new[] { s.ServiciosVet.Listar(true).First().Id }, "Dra. Ruiz", "Revisión", "", s.Session.UsuarioActual.Id);
                    using (var f = new ExpedienteConsultaForm(s, s.Consultas.ObtenerPorId(consulta)))
                    {
                        AppDePrueba.Campo<TextBox>(f, "_peso").Text = "12.5";
                        AppDePrueba.Campo<TextBox>(f, "_temperatura").Text = "38.5";
                        AppDePrueba.Llamar(f, "Guardar");
                    }
                    var guardada = s.Consultas.ObtenerPorId(consulta);
                    // Comparing a tuple checks weight and temperature in one assertion, so a
                    // failure shows both values.
                    Assert.Equal((12.5m, 38.5m), (guardada.Peso, guardada.Temperatura));
                }
            });
        }

        // «Sincronizar ahora» in BuscarMascotaRedForm against a server that does not answer: the
        // screen says the sync failed.
        [Fact]
        public void UnaSincronizacionFallidaSeAvisaEnLaBusquedaEnRed()
        {
            AppDePrueba.EnSta(() =>
            {
                using (var db = new BaseDePrueba())
                {
                    var s = AppDePrueba.ConDuena(db);
                    // Port 0 lets the operating system pick a free port. Stopping the listener
                    // right away leaves a port with nothing bound, so a connection to it is
                    // refused instead of answered.
                    var libre = new TcpListener(IPAddress.Loopback, 0);
                    libre.Start();
                    var cerrado = ((IPEndPoint)libre.LocalEndpoint).Port;
                    libre.Stop();
                    s.Config.Guardar("sync.url", "http://127.0.0.1:" + cerrado);
                    s.Config.Guardar("sync.token", "token-sucursal");
                    using (var f = new BuscarMascotaRedForm(s))
                    {
                        f.Show();
                        var boton = AppDePrueba.Campo<Button>(f, "_btnSync");
                        AppDePrueba.Llamar(f, "SincronizarAhora");
                        // The loop gives up after 60 seconds, and the assertion below then
                        // decides.
                        var limite = DateTime.Now.AddSeconds(60);
                        // The loop waits for _btnSync to be enabled again. DoEvents pumps the
                        // message queue so that work posted back to the form can run while the
                        // test waits.
                        while (!boton.Enabled && DateTime.Now < limite) { Application.DoEvents(); Thread.Sleep(20); }
                        // Only the prefix is checked, so any detail the screen appends after it
                        // does not matter.
                        Assert.StartsWith("No se pudo sincronizar", AppDePrueba.Campo<Label>(f, "_aviso").Text);
                        f.Close();
                    }
                }
            });
        }
    }
}
