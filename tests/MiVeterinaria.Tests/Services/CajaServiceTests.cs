/*
 * The test opens a register with 500 and records a cash withdrawal of 50. It then writes a 200
 * cash sale straight through VentaRepository, tied to the register session. Next it checks the
 * expected cash, closes with a short count, and reads the close, the movements and the user's open
 * register back.
 */
using System;
using Dapper;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Services;
using Xunit;

namespace MiVeterinaria.Tests.Services
{
    public class CajaServiceTests
    {
        [Fact]
        public void ElCorteEsperaInicialMasVentasMenosSalidasYGuardaLaDiferencia()
        {
            using (var db = new BaseDePrueba())
            {
                int usuario = db.CrearUsuario(), producto = db.CrearProducto();
                var caja = new CajaService(new CajaRepository(db.Factory));

                var sesion = caja.AbrirCaja(usuario, 500m);
                Assert.Equal(500m, sesion.MontoInicial);
                // The reason is padded with spaces. It is stored trimmed, as asserted at the end.
                caja.RegistrarSalida(sesion.Id, 50m, "  Compra de garrafón  ", usuario);
                var venta = new Venta { UsuarioId = usuario, CajaSesionId = sesion.Id, Subtotal = 200m, Total = 200m };
                venta.Detalles.Add(new DetalleVenta { ProductoId = producto, Descripcion = "Croquetas 1kg", Cantidad = 2m, PrecioUnitario = 100m, CostoUnitario = 60m, Subtotal = 200m });
                venta.Pagos.Add(new PagoVenta { Metodo = "efectivo", Monto = 200m });
                // The sale is written through the repository, so only its cash payment feeds the
                // register total.
                new VentaRepository(db.Factory).Registrar(venta);

                // Expected cash is 500 opening + 200 sale - 50 withdrawal = 650.
                Assert.Equal(650m, caja.CalcularResumen(sesion.Id).EfectivoEsperado);
                // Counting 640 against 650 expected gives a difference of -10.
                Assert.Equal(-10m, caja.CerrarCaja(sesion.Id, efectivoReal: 640m, usuarioId: usuario).Diferencia);

                // El corte de hoy aparece aunque "hasta" sea la medianoche de hoy.
                var corte = Assert.Single(caja.ListarCortes(DateTime.Today, DateTime.Today));
                Assert.Equal(-10m, corte.Diferencia);
                Assert.Equal(640m, corte.EfectivoReal);
                // After the close, the user no longer has an open register.
                Assert.Null(caja.ObtenerAbiertaDeUsuario(usuario));
                Assert.Contains(caja.ListarMovimientos(sesion.Id), m => m.Tipo == "salida" && m.Motivo == "Compra de garrafón");
            }
        }
    }
}
