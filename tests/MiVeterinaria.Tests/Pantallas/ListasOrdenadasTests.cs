/*
 * Sorting a list screen by a column header must not detach the selected row from the record its
 * buttons act on. Recorrer seeds two pets with different owners, appointments, consultations,
 * vaccines, products with purchases, suppliers, pending tickets and an extra user. It then opens
 * each screen from a table of factories and clicks one column header twice through a reflected
 * call. After each click it makes every row current in turn and compares the text shown in the
 * clicked column with what the screen's own selection yields. Mismatches are collected and
 * reported together in one assertion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Models;
using MiVeterinaria.UI;
using MiVeterinaria.UI.Forms;
using Xunit;

namespace MiVeterinaria.Tests.Pantallas
{
    public class ListasOrdenadasTests
    {
        /// <summary>
        /// Calls the form's own Sel method by name. Each table entry below casts the result to the
        /// model type that screen lists.
        /// </summary>
        private static object Sel(Form f) => AppDePrueba.Llamar(f, "Sel");
        /// <summary>
        /// Gives the index of the current row. Screens without Sel are checked by indexing their
        /// backing list with it, which holds only if that list follows the order of the displayed
        /// rows.
        /// </summary>
        private static int Fila(Form f, string grid) => AppDePrueba.Campo<DataGridView>(f, grid).CurrentRow.Index;

        // A left click on a column header, as the mouse gives it to the grid.
        private static void ClicEnEncabezado(DataGridView g, int columna) =>
            typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(g, new object[] { new DataGridViewCellMouseEventArgs(columna, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)) });

        // Every list whose buttons act on the selected row: after the user clicks a column header
        // (twice, so both directions are tried), each row still acts on the record it shows.
        [Fact]
        public void TrasClicEnUnEncabezadoCadaFilaActuaSobreLoQueMuestra()
        {
            // Recorrer is passed as a delegate so the whole walk runs inside EnSta.
            AppDePrueba.EnSta(Recorrer);
        }

        private static void Recorrer()
        {
            using (var db = new BaseDePrueba())
            {
                var s = AppDePrueba.ConDuena(db);
                // The owner's id serves as the user for the consultations, purchases and pending
                // tickets below.
                var duena = s.Session.UsuarioActual.Id;
                // The pets are created as Rocky and then Luna. Sorting by name puts Luna first and
                // reverses the creation order, so a screen that still reads by the original
                // position picks the wrong pet.
                var mascotas = new[] { ("Rocky", "Beto Ruiz"), ("Luna", "Ana López") }.Select(x =>
                    s.Mascotas.ObtenerPorId(s.Mascotas.Crear(new Mascota { ClienteId = s.Clientes.Crear(new Cliente { Nombre = x.Item2, Telefono = "555" }), Nombre = x.Item1, Especie = "Perro", Tamano = "mediano" }))).ToArray();
                var rocky = mascotas[0];
                var servicio = s.ServiciosVet.Listar(true).First().Id;
                int producto = 0;
                // There are two passes, with hora 10 and 12. Each pass seeds one record of every
                // kind, so every list has two rows that differ in the clicked column.
                foreach (var (nombre, motivo, hora, vacuna, dias) in new[] { ("Croquetas", "Vómito", 10, "Rabia", 10), ("Arena", "Revisión", 12, "Parvovirus", 20) })
                {
                    // The pet index is hora / 12. 10 / 12 = 0 gives Rocky at 10:00, and 12 / 12 =
                    // 1 gives Luna at 12:00, so the two appointments show different pet names.
                    s.Citas.Crear(new Cita { Fecha = DateTime.Today.AddHours(hora), MascotaId = mascotas[hora / 12].Id, Motivo = motivo });
                    s.Consultas.Crear(rocky.Id, new[] { servicio }, "Dra. Ruiz", motivo, "", duena);
                    s.Vacunas.Registrar(new Vacuna { MascotaId = rocky.Id, Tipo = "vacuna", Nombre = vacuna, FechaAplicacion = DateTime.Today, ProximaDosis = DateTime.Today.AddDays(dias) });
                    // The barcodes come out as "7510" and "7512". producto keeps the id from the
                    // last pass, which is Arena's.
                    producto = s.Productos.Crear(new Producto { Nombre = nombre, CodigoBarras = "75" + hora, PrecioVenta = 100m, Costo = 60m, Existencia = 5m });
                    // Quantity = hora, so the two purchases differ (10 and 12 units).
                    s.Compras.RegistrarCompra(null, new List<CompraLinea> { new CompraLinea { ProductoId = producto, Nombre = nombre, Cantidad = hora, CostoUnitario = 60m } }, "", false, duena);
                    s.Proveedores.Crear(new Proveedor { Nombre = "Distribuidora " + nombre });
                    // Totals of 10 and 12 give the two pending tickets distinct rows.
                    s.Pendientes.Guardar(new Pendiente { UsuarioId = duena, Total = hora });
                }
                // This third user means UsuariosForm lists at least two people, the owner and Zoe.
                s.Usuarios.Crear(new Usuario { Nombre = "Zoe Cajera", NombreUsuario = "zoe", RolId = 3, Activo = true }, "Clave-5678", "");

                // The screen, its grid, the column clicked and what the selected row acts on, as
                // that column shows it.
                var pantallas = new List<(Func<Form> crear, string grid, int columna, Func<Form, string> elegido)>
                {
                    (() => new ClientesForm(s), "_grid", 0, f => ((Cliente)Sel(f)).Nombre),
                    (() => new MascotasForm(s), "_grid", 0, f => ((Mascota)Sel(f)).Nombre),
                    (() => new CitasForm(s), "_grid", 2, f => ((Cita)Sel(f)).MascotaNombre),
                    (() => new HistorialMascotaForm(s, rocky), "_gConsultas", 1, f => ((Consulta)Sel(f)).Motivo),
                    (() => new VacunasMascotaForm(s, rocky), "_grid", 1, f => ((Vacuna)Sel(f)).Nombre),
                    (() => new RecordatoriosForm(s), "_grid", 3, f => AppDePrueba.Campo<List<Vacuna>>(f, "_datos")[Fila(f, "_grid")].Nombre),
                    (() => new ServiciosVetForm(s), "_grid", 0, f => ((ServicioVet)Sel(f)).Nombre),
                    (() => new UsuariosForm(s), "_grid", 0, f => ((Usuario)Sel(f)).Nombre),
                    (() => new TicketsPendientesForm(s, 0), "_grid", 0, f => "#" + ((Pendiente)Sel(f)).Numero),
                    (() => new ComprasForm(s), "_grid", 0, f => AppDePrueba.Campo<Label>(f, "_lblDetalle").Text.Replace("Detalle de la compra ", "")),
                    (() => new ProductosForm(s), "_grid", 2, f => ((Producto)Sel(f)).Nombre),
                    (() => new ProveedoresForm(s), "_grid", 0, f => ((Proveedor)Sel(f)).Nombre),
                    (() => new BuscarProductoForm(s, ""), "_grid", 1, f => AppDePrueba.Campo<List<Producto>>(f, "_resultados")[Fila(f, "_grid")].Nombre),
                    (() =>
                    {
                        // The purchase lines go straight into the form's list, Arena first and
                        // then Croquetas. producto - 1 is used as the Croquetas id.
                        var f = new NuevaCompraForm(s);
                        var lineas = AppDePrueba.Campo<List<CompraLinea>>(f, "_lineas");
                        lineas.Add(new CompraLinea { ProductoId = producto, Nombre = "Arena", Cantidad = 1, CostoUnitario = 60m });
                        lineas.Add(new CompraLinea { ProductoId = producto - 1, Nombre = "Croquetas", Cantidad = 1, CostoUnitario = 60m });
                        // The lines were added behind the form's back, so Refrescar is needed to
                        // make the grid show them.
                        AppDePrueba.Llamar(f, "Refrescar");
                        return f;
                    }, "_grid", 0, f => AppDePrueba.Campo<List<CompraLinea>>(f, "_lineas")[Fila(f, "_grid")].Nombre)
                };
                // Failures are gathered instead of asserted at once, so one run reports every
                // screen that goes wrong.
                var fallas = new List<string>();
                foreach (var (crear, nombreGrid, columna, elegido) in pantallas)
                    using (var f = crear())
                    {
                        f.Show();
                        // Pumping once after Show lets the form finish loading and fill its grid
                        // before the header clicks.
                        Application.DoEvents();
                        var grid = AppDePrueba.Campo<DataGridView>(f, nombreGrid);
                        // With automatic sorting, a second click on the same header reverses the
                        // order, so both directions get checked.
                        for (int clic = 0; clic < 2; clic++)
                        {
                            ClicEnEncabezado(grid, columna);
                            foreach (DataGridViewRow fila in grid.Rows)
                            {
                                // Setting CurrentCell makes this row the selected one that Sel and
                                // Fila read.
                                grid.CurrentCell = fila.Cells[columna];
                                // Convert.ToString turns a null cell value into an empty string,
                                // so empty cells compare as text too.
                                var visto = Convert.ToString(fila.Cells[columna].Value);
                                if (visto != elegido(f)) fallas.Add(f.GetType().Name + ": la fila de «" + visto + "» actúa sobre «" + elegido(f) + "»");
                            }
                        }
                        f.Close();
                    }
                // Distinct drops the duplicates that arise when the same row fails after both
                // clicks.
                Assert.True(fallas.Count == 0, string.Join(Environment.NewLine, fallas.Distinct()));
            }
        }
    }
}
