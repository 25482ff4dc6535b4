/*
 * Two databases are enrolled in chain DEMO on a NubeDePrueba server, and the transfer screen is
 * checked from the Matriz side. First, its destination combo must fill with the other branch.
 * Then, after the server is disposed, a manual sync must report failure. Both checks wait in
 * polling loops that pump messages with DoEvents until the expected state appears or a deadline
 * passes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.UI.Forms;
using Xunit;

namespace MiVeterinaria.Tests.Pantallas
{
    public class TraspasosPantallaTests
    {
        // Two branches joined to the test server's chain DEMO: the transfer screen of "Matriz",
        // shown as the menu opens it, lists "Centro" as a destination once its thread comes back;
        // with the server gone, «Sincronizar ahora» says the sync failed.
        [Fact]
        public void LaPantallaDeTraspasosListaLaOtraSucursal()
        {
            AppDePrueba.EnSta(() =>
            {
                using (var nube = new NubeDePrueba())
                using (var dbMatriz = new BaseDePrueba())
                using (var dbCentro = new BaseDePrueba())
                {
                    var matriz = AppDePrueba.Crear(dbMatriz);
                    // Both enrollments must succeed before the screen opens. Otherwise there would
                    // be no second branch to list.
                    Assert.True(matriz.Sync.Enroll("DEMO", "Matriz", nube.Base, true).Ok);
                    Assert.True(AppDePrueba.Crear(dbCentro).Sync.Enroll("DEMO", "Centro", nube.Base, true).Ok);

                    using (var f = new TraspasosForm(matriz))
                    {
                        // The destination combo is private, so it is read through reflection on
                        // the TraspasosForm type.
                        var destino = (ComboBox)typeof(TraspasosForm).GetField("_destino", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f);
                        f.Show();
                        var reloj = Stopwatch.StartNew();
                        // The loop stops as soon as any item appears, or after 30 seconds.
                        while (destino.Items.Count == 0 && reloj.Elapsed < TimeSpan.FromSeconds(30)) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
                        // Exactly one item is expected: Centro is listed, and the branch showing
                        // the screen is not.
                        Assert.Equal(new[] { "Centro" }, destino.Items.Cast<object>().Select(x => x.ToString()));

                        // Disposing the server leaves the next sync with nothing to reach.
                        nube.Servidor.Dispose();
                        var aviso = AppDePrueba.Campo<Label>(f, "_avisoHist");
                        AppDePrueba.Llamar(f, "SincronizarAhora");
                        // The stopwatch is restarted so the second wait gets its own 20-second
                        // limit.
                        reloj.Restart();
                        while (!aviso.Text.StartsWith("No se pudo") && reloj.Elapsed < TimeSpan.FromSeconds(20)) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
                        Assert.StartsWith("No se pudo sincronizar", aviso.Text);
                        f.Close();
                    }
                }
            });
        }
    }
}
