using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Enums;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Printing;
using MiVeterinaria.Services;
using MiVeterinaria.UI;
using MiVeterinaria.UI.Forms;
using Xunit;

namespace MiVeterinaria.Tests.Pantallas
{
    public class PantallasTests
    {
        // Under Xvfb, with the owner signed in and a register open, every screen of issue 7 is
        // built, shown, pumped once and closed. A screen that asks for a missing table, column,
        // setting or file fails here.
        [Fact]
        public void CadaPantallaAbreYCierraConLaDuenaDentro()
        {
            AppDePrueba.EnSta(Recorrer);
        }

        private static void Recorrer()
        {
            using (var db = new BaseDePrueba())
            {
                var s = AppDePrueba.ConDuena(db);
                var duena = s.Session.UsuarioActual;
                s.Session.CajaActual = s.Caja.AbrirCaja(duena.Id, 500m);
                // Backups go to the test folder, never to the machine's data folder.
                var respaldos = Path.Combine(db.Carpeta, "respaldos");
                s.Config.Guardar(ConfigKeys.RespaldoCarpeta, respaldos);
                s.Backup.CrearRespaldoYPodar(respaldos, 0);
                db.CrearProducto();
                s.Veterinarios.Crear(new Veterinario { Nombre = "Dra. Prueba", Cedula = "123" });

                // One consultation charged (a sale for the report, tickets and returns) and one
                // left ready to charge.
                var cobrada = ConsultaLista(s, duena.Id, "Firulais");
                var total = s.Consultas.ObtenerPorId(cobrada).Total;
                s.Consultas.Cobrar(cobrada, new List<VentaLinea>(), new List<PagoInput> { new PagoInput { Metodo = MetodoPago.Efectivo, Monto = total } },
                    duena.Id, s.Session.CajaActual.Id);
                var lista = s.Consultas.ObtenerPorId(ConsultaLista(s, duena.Id, "Michi"));
                var usuario = s.Usuarios.ObtenerPorId(duena.Id);

                var pantallas = new List<(string nombre, Func<Form> crear)>
                {
                    ("VentaForm", () => new VentaForm(s)),
                    ("ProductosForm", () => new ProductosForm(s)),
                    ("ProductosForm insumos", () => new ProductosForm(s, true)),
                    ("CorteCajaForm", () => new CorteCajaForm(s)),
                    ("ComprasForm", () => new ComprasForm(s)),
                    ("ProveedoresForm", () => new ProveedoresForm(s)),
                    ("ProveedorEditForm", () => new ProveedorEditForm(s, null)),
                    ("ReporteVentasForm", () => new ReporteVentasForm(s)),
                    ("ConsultarTicketForm", () => new ConsultarTicketForm(s)),
                    ("DevolucionesForm", () => new DevolucionesForm(s)),
                    ("CobroOrdenUnificadoForm", () => new CobroOrdenUnificadoForm(s, lista)),
                    ("ConfiguracionVetForm", () => new ConfiguracionVetForm(s)),
                    ("RespaldoForm", () => new RespaldoForm(s)),
                    ("VeterinariosForm", () => new VeterinariosForm(s)),
                    ("PermisosUsuarioForm", () => new PermisosUsuarioForm(s, usuario))
                };
                var fallas = new List<string>();
                var actual = "";
                // An exception in a handler run by DoEvents (Shown, a timer) would otherwise open
                // the modal error dialog.
                Application.ThreadException += (o, e) => fallas.Add(actual + ": " + e.Exception);
                foreach (var (nombre, crear) in pantallas)
                {
                    actual = nombre;
                    try
                    {
                        using (var f = crear())
                        {
                            f.Show();
                            Application.DoEvents();
                            f.Close();
                        }
                    }
                    catch (Exception ex) { fallas.Add(nombre + ": " + ex); }
                }
                Assert.True(fallas.Count == 0, string.Join(Environment.NewLine + Environment.NewLine, fallas));
            }
        }

        // A consultation for a new pet, taken through waiting and in progress to 'lista'.
        private static int ConsultaLista(AppServices s, int usuarioId, string mascota)
        {
            var cliente = s.Clientes.Crear(new Cliente { Nombre = "Dueño de " + mascota, Telefono = "555" });
            var mascotaId = s.Mascotas.Crear(new Mascota { ClienteId = cliente, Nombre = mascota, Especie = "Perro", Tamano = "mediano" });
            var servicio = s.ServiciosVet.Listar(true).First().Id;
            var id = s.Consultas.Crear(mascotaId, new[] { servicio }, "Dra. Prueba", "Revisión", "", usuarioId);
            s.Consultas.Iniciar(id);
            s.Consultas.MarcarLista(id);
            return id;
        }
    }
}
