/*
 * Drives LicenseService through a 30-day trial with an injected clock and a fresh temporary
 * folder, so neither the real date nor earlier license state affects the result.
 */
using System;
using System.IO;
using MiVeterinaria.Services;
using Xunit;

namespace MiVeterinaria.Tests.Services
{
    public class LicenseServiceTests
    {
        [Fact]
        public void LaPruebaDescuentaDiasTerminaALos30YNingunaLlaveActiva()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mivet-licencia-" + Guid.NewGuid().ToString("N"));
            var hoy = new DateTime(2025, 3, 1, 9, 30, 0);
            // The lambda reads the local hoy on each call, so reassigning hoy below moves the
            // service's clock forward.
            var lic = new LicenseService(dir, () => hoy);
            try
            {
                var primero = lic.Estado();
                Assert.True(primero.PuedeUsar);
                Assert.False(primero.Activado);
                Assert.Equal(30, primero.DiasPruebaRestantes);

                hoy = hoy.AddDays(10);
                var despues = lic.Estado();
                Assert.True(despues.PuedeUsar);
                Assert.Equal(20, despues.DiasPruebaRestantes);

                // This is 30 days after the first check, so the trial is used up: the count stops
                // at 0 and use is blocked.
                hoy = hoy.AddDays(20);
                var vencido = lic.Estado();
                Assert.False(vencido.PuedeUsar);
                Assert.Equal(0, vencido.DiasPruebaRestantes);

                // A key that does not activate must leave the app blocked, and its error message
                // is expected to contain the machine code.
                Assert.False(lic.Activar("ABCD-EFGH-IJKL-MNOP", out string error));
                Assert.Contains(vencido.MachineCodigo, error);
                Assert.False(lic.Estado().PuedeUsar);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
