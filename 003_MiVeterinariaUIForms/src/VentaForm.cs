/*
 * Runs the counter sale on the open register. The ticket is the _lineas list, which every action
 * (scan, search, quantity, wholesale toggle, discounts, removal) edits in place before calling
 * Refrescar. Refrescar rebuilds the grid, caps the general discount, recomputes totals through the
 * sale service and passes the total to the payments panel. Suspending gives the pending-ticket
 * service a copy of the lines; recovering loads one and remembers its id, which is passed on when
 * the ticket is charged or suspended again. Cobrar validates the payments, registers the sale,
 * clears the screen, audits it and shows the ticket preview, with PagosPanel supplying the payment
 * list and the cash received.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Enums;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Venta de mostrador en la caja abierta: escaneo o búsqueda de productos, partidas, descuentos
    /// (permiso venta.descuento), pagos, cobro y vista previa del ticket. Los tickets se pueden
    /// suspender y recuperar con TicketsPendientesForm. Row i of the grid is always _lineas[i].
    /// </summary>
    public class VentaForm : Form
    {
        /// <summary>
        /// Gives access to products, promotions, sales, pending tickets, audit and the session with
        /// the current user and register.
        /// </summary>
        private readonly AppServices _s;
        /// <summary>
        /// Edited in place by every action; Refrescar has to run after each change so the grid,
        /// totals and payments panel match it.
        /// </summary>
        private readonly List<VentaLinea> _lineas = new List<VentaLinea>();
        /// <summary>
        /// Pesos taken off the whole ticket on top of line discounts; Refrescar caps it at the sum
        /// of line amounts and Limpiar resets it to zero.
        /// </summary>
        private decimal _descuentoGeneral;
        // Set while the ticket on screen was recovered from the pending list; charging it deletes
        // that pending ticket in the same transaction.
        private int? _pendienteId;
        /// <summary>
        /// Only shown in the header while _pendienteId has a value.
        /// </summary>
        private int _pendienteNumero;
        /// <summary>
        /// Totals from the last Refrescar; Suspender stores their Total, so it depends on Refrescar
        /// having run after the last edit.
        /// </summary>
        private TotalesVenta _totales = new TotalesVenta();
        private TextBox _txtCodigo;
        private DataGridView _grid;
        private Label _lblEstado, _lblSubtotal, _lblDescuento, _lblImpuesto, _lblTotal;
        private PagosPanel _pagos;

        public VentaForm(AppServices s)
        {
            _s = s;
            Text = "Punto de venta"; Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1080, 690); MinimumSize = new Size(900, 600);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase; KeyPreview = true;

            var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Header };
            _lblEstado = new Label { Dock = DockStyle.Right, Width = 520, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 12, 0) };
            header.Controls.Add(new Label { Text = "  Punto de venta", Dock = DockStyle.Fill, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });
            header.Controls.Add(_lblEstado);

            var scan = new Panel { Dock = DockStyle.Top, Height = 58 };
            scan.Controls.Add(new Label { Text = "Código o clave:", Left = 12, Top = 18, Width = 120 });
            _txtCodigo = new TextBox { Left = 136, Top = 10, Width = 380, Font = new Font("Segoe UI", 14) };
            // Enter in the code box runs Escanear; suppressing the key press keeps the Enter from
            // being passed on to the box.
            _txtCodigo.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Escanear(); } };
            var btnBuscar = new Button { Text = "Buscar (F3)", Left = 528, Top = 8, Width = 150 }; UiTheme.EstiloBoton(btnBuscar, UiTheme.Acento); btnBuscar.Height = 40;
            btnBuscar.Click += (_, __) => BuscarManual();
            scan.Controls.Add(_txtCodigo); scan.Controls.Add(btnBuscar);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Codigo", "Código", 120));
            _grid.Columns.Add(Col("Producto", "Producto", 240, fill: true));
            _grid.Columns.Add(Col("Cant", "Cant.", 70, right: true));
            _grid.Columns.Add(Col("Precio", "Precio", 100, right: true));
            _grid.Columns.Add(Col("Desc", "Desc.", 90, right: true));
            _grid.Columns.Add(Col("Importe", "Importe", 110, right: true));
            _grid.Columns.Add(Col("Exist", "Exist.", 70, right: true));
            // Header cells report row -1, so only a data row opens the quantity prompt, and it
            // acts on the current row.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) CambiarCantidad(); };

            var acciones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 112, Padding = new Padding(6) };
            acciones.Controls.Add(Boton("Cantidad (F4)", UiTheme.Primario, CambiarCantidad));
            acciones.Controls.Add(Boton("Quitar (Supr)", UiTheme.Peligro, Quitar));
            acciones.Controls.Add(Boton("Mayoreo (F6)", UiTheme.Acento, AlternarMayoreo));
            acciones.Controls.Add(Boton("Pendientes (F9)", UiTheme.Advertencia, Pendientes));
            acciones.Controls.Add(Boton("Desc. partida (F7)", UiTheme.Acento, DescuentoPartida));
            acciones.Controls.Add(Boton("Desc. general (F8)", UiTheme.Acento, DescuentoGeneral));
            acciones.Controls.Add(Boton("Nuevo ticket", UiTheme.TextoSuave, NuevoTicket));
            acciones.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, Close));

            var derecha = new Panel { Dock = DockStyle.Right, Width = 340, BackColor = UiTheme.Fondo, Padding = new Padding(12) };
            // Subtotal, discount and tax labels stacked 24 px apart above the total.
            _lblSubtotal = Resumen(derecha, 8); _lblDescuento = Resumen(derecha, 32); _lblImpuesto = Resumen(derecha, 56);
            derecha.Controls.Add(new Label { Text = "TOTAL", Left = 12, Top = 86, Width = 316, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.TextoSuave });
            _lblTotal = new Label { Left = 12, Top = 108, Width = 316, Height = 62, Font = UiTheme.FuenteTotal, ForeColor = UiTheme.Primario, TextAlign = ContentAlignment.MiddleRight };
            derecha.Controls.Add(_lblTotal);
            // Its Total is set by Refrescar after every change to the ticket.
            _pagos = new PagosPanel { Left = 12, Top = 180, Width = 316 };
            derecha.Controls.Add(_pagos);
            var btnCobrar = new Button { Text = "Cobrar (F12)", Left = 12, Top = 400, Width = 316 };
            UiTheme.EstiloBoton(btnCobrar, UiTheme.Exito); btnCobrar.Height = 60;
            btnCobrar.Click += (_, __) => Cobrar();
            derecha.Controls.Add(btnCobrar);

            // Docking runs from the last control added to the first: header and scan bar take the
            // full width, the summary panel the right side, the actions the bottom of what is left.
            Controls.Add(_grid); Controls.Add(acciones); Controls.Add(derecha); Controls.Add(scan); Controls.Add(header);

            // KeyPreview, set above, lets the form see the function keys before the focused
            // control does.
            KeyDown += Teclas;
            FormClosing += (_, e) =>
            {
                // With lines on screen, any answer but Yes cancels the close.
                if (_lineas.Count > 0 && MessageBox.Show("Hay un ticket sin cobrar. ¿Salir y descartarlo?\n(Use Pendientes para suspenderlo.)",
                        "Mi Veterinaria", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) e.Cancel = true;
            };
            Shown += (_, __) => _txtCodigo.Focus();
            UiTheme.AjustarAlMonitor(this);
            // Called with no selection to fill the empty totals and the status line before the
            // first scan.
            Refrescar();
        }

        /// <summary>
        /// A line as VentaService expects it: name, code, unit, normal and wholesale price copied
        /// from the product; the current promotion price applies when there is one.
        /// </summary>
        internal static VentaLinea NuevaLinea(AppServices s, Producto p, decimal cantidad)
        {
            // PrecioVigente gives a price or null. With normal price 100 and a promotion at 85 the
            // line starts at 85 marked as promotion; without one it starts at 100. The wholesale
            // price is only stored here and used later by AlternarMayoreo.
            var promo = s.Promociones.PrecioVigente(p.Id);
            return new VentaLinea
            {
                ProductoId = p.Id, Nombre = p.Nombre, CodigoBarras = p.CodigoBarras, Unidad = p.Unidad,
                Cantidad = cantidad, PrecioNormal = p.PrecioVenta, PrecioMayoreo = p.PrecioMayoreo,
                PrecioUnitario = promo ?? p.PrecioVenta, EsPromocion = promo.HasValue,
                ExistenciaDisponible = p.Existencia, ProductoFechaModificacion = p.FechaModificacion
            };
        }

        /// <summary>
        /// Adds cantidad of the product to lines (merging with its line if present). Returns false,
        /// after telling the user, when the product is inactive or the stock does not cover it.
        /// </summary>
        internal static bool AgregarProducto(IWin32Window owner, AppServices s, List<VentaLinea> lineas, Producto p, decimal cantidad)
        {
            if (!p.Activo || !p.EsVendible) { MessageBox.Show(owner, $"'{p.Nombre}' no está disponible para venta.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
            // Matching is by ProductoId, so a product never has two lines.
            var linea = lineas.FirstOrDefault(l => l.ProductoId == p.Id);
            // The check covers the whole resulting quantity: a line with 2 units, adding 1, with
            // 2.5 in stock gives 3 > 2.5, and the line stays at 2.
            decimal total = (linea?.Cantidad ?? 0m) + cantidad;
            if (total > p.Existencia)
            {
                MessageBox.Show(owner, $"Existencia insuficiente de '{p.Nombre}'. Disponible: {p.Existencia:0.###}.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // A new line gets the current price; an existing one keeps its price and discount and
            // only has its quantity and stock snapshot refreshed.
            if (linea == null) lineas.Add(NuevaLinea(s, p, cantidad));
            else { linea.Cantidad = total; linea.ExistenciaDisponible = p.Existencia; }
            return true;
        }

        private void Teclas(object sender, KeyEventArgs e)
        {
            // Maps the function keys to the same actions as the buttons; keys with no action
            // return untouched and reach the focused control.
            Action a = null;
            switch (e.KeyCode)
            {
                case Keys.F3: a = BuscarManual; break;
                case Keys.F4: a = CambiarCantidad; break;
                case Keys.F6: a = AlternarMayoreo; break;
                case Keys.F7: a = DescuentoPartida; break;
                case Keys.F8: a = DescuentoGeneral; break;
                case Keys.F9: a = Pendientes; break;
                case Keys.F12: a = Cobrar; break;
                // Supr removes a line only when it is not editing a text box.
                case Keys.Delete: if (!(ActiveControl is TextBox)) a = Quitar; break;
            }
            if (a == null) return;
            // Marking the key handled keeps the focused control from also receiving it.
            e.Handled = true; e.SuppressKeyPress = true;
            a();
        }

        private void Escanear()
        {
            var texto = _txtCodigo.Text.Trim();
            if (texto.Length == 0) return;
            // An unknown code (or a name typed in the box) opens the search with that text.
            var prod = _s.Productos.InterpretarEscaneo(texto).Producto ?? Buscar(texto);
            if (prod != null) Agregar(prod);
            // The box is cleared and refocused even when nothing was added, ready for the next
            // scan.
            _txtCodigo.Clear(); _txtCodigo.Focus();
        }

        private void BuscarManual()
        {
            // Opens the search even with an empty box.
            var prod = Buscar(_txtCodigo.Text.Trim());
            if (prod != null) Agregar(prod);
            _txtCodigo.Clear(); _txtCodigo.Focus();
        }

        private Producto Buscar(string texto)
        {
            // The selection counts only when the dialog ends with OK; closing it any other way
            // adds nothing.
            using (var f = new BuscarProductoForm(_s, texto))
                return f.ShowDialog(this) == DialogResult.OK ? f.Seleccionado : null;
        }

        private void Agregar(Producto p)
        {
            // Each scan or search adds one unit.
            if (!AgregarProducto(this, _s, _lineas, p, 1m)) return;
            // Selects the product's line whether it was just added or merged into an existing one.
            Refrescar(_lineas.FindIndex(l => l.ProductoId == p.Id));
        }

        private VentaLinea Sel()
        {
            // The grid's current row indexes _lineas directly; with no row, or an index outside
            // the list, there is nothing selected.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return (i < 0 || i >= _lineas.Count) ? null : _lineas[i];
        }

        private void CambiarCantidad()
        {
            var l = Sel(); if (l == null) return;
            // The prompt starts at the current quantity and shows the stock snapshot; a null
            // answer leaves the line unchanged.
            var cant = PromptForm.Numero(this, "Cantidad", $"Cantidad de {l.Nombre} (disponible {l.ExistenciaDisponible:0.###}):", l.Cantidad);
            if (cant == null) return;
            if (cant <= 0) { MessageBox.Show("La cantidad debe ser mayor a cero. Use Quitar para retirar la partida.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Compared against the stock recorded on the line when it was added or recovered, not
            // a fresh read.
            if (cant > l.ExistenciaDisponible) { MessageBox.Show($"Existencia insuficiente de '{l.Nombre}'. Disponible: {l.ExistenciaDisponible:0.###}.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            l.Cantidad = cant.Value;
            // A line discount can never exceed the new gross amount.
            if (l.Descuento > l.ImporteBruto) l.Descuento = l.ImporteBruto;
            Refrescar(_lineas.IndexOf(l));
        }

        private void Quitar()
        {
            var l = Sel(); if (l == null) return;
            int i = _lineas.IndexOf(l);
            _lineas.Remove(l);
            // Keeps the selection at the same position, or on the new last row: removing row 2 of
            // 3 selects min(2, 1) = 1; an emptied ticket gives -1 and selects nothing.
            Refrescar(Math.Min(i, _lineas.Count - 1));
        }

        /// <summary>
        /// Example: normal 100, wholesale 90, unit price 90 and no promotion gives true; once the
        /// line is back at 100 it gives false.
        /// </summary>
        private static bool EsMayoreo(VentaLinea l) => !l.EsPromocion && l.PrecioMayoreo.HasValue && l.PrecioUnitario != l.PrecioNormal;

        /// <summary>
        /// Switches the line between the product's wholesale price and its normal (or promotion)
        /// price. Only products with a wholesale price qualify.
        /// </summary>
        private void AlternarMayoreo()
        {
            var l = Sel(); if (l == null) return;
            if (!l.PrecioMayoreo.HasValue) { MessageBox.Show($"'{l.Nombre}' no tiene precio de mayoreo.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (EsMayoreo(l))
            {
                // The promotion is read again, so leaving wholesale returns to whatever promotion
                // is current at that moment.
                var promo = _s.Promociones.PrecioVigente(l.ProductoId);
                l.PrecioUnitario = promo ?? l.PrecioNormal; l.EsPromocion = promo.HasValue;
            }
            else { l.PrecioUnitario = l.PrecioMayoreo.Value; l.EsPromocion = false; }
            // The new price may lower the gross amount below the discount already given.
            if (l.Descuento > l.ImporteBruto) l.Descuento = l.ImporteBruto;
            Refrescar(_lineas.IndexOf(l));
        }

        private void DescuentoPartida()
        {
            var l = Sel(); if (l == null) return;
            // The prompt starts at the line's current discount; a null answer changes nothing.
            var d = PromptForm.Numero(this, "Descuento", $"Descuento en pesos para {l.Nombre} (importe {UiTheme.Money(l.ImporteBruto)}):", l.Descuento);
            if (d == null) return;
            // Accepted range is 0 up to the line's gross amount, inclusive.
            if (d < 0 || d > l.ImporteBruto) { MessageBox.Show("El descuento debe estar entre cero y el importe de la partida.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Removing a discount needs no permission; granting one does.
            if (d > 0 && !PermisoHelper.Asegurar(_s, this, "venta.descuento", "Aplicar descuento")) return;
            l.Descuento = d.Value;
            Refrescar(_lineas.IndexOf(l));
        }

        private void DescuentoGeneral()
        {
            // With no lines there is nothing to discount.
            if (_lineas.Count == 0) return;
            // The ceiling is the sum of line amounts after their own discounts, the same cap
            // Refrescar applies.
            decimal maximo = _lineas.Sum(x => x.Importe);
            var d = PromptForm.Numero(this, "Descuento general", $"Descuento en pesos sobre el ticket (máximo {UiTheme.Money(maximo)}):", _descuentoGeneral);
            if (d == null) return;
            if (d < 0 || d > maximo) { MessageBox.Show("El descuento debe estar entre cero y el importe del ticket.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Same permission as the line discount; zero clears the general discount without
            // asking.
            if (d > 0 && !PermisoHelper.Asegurar(_s, this, "venta.descuento", "Aplicar descuento")) return;
            _descuentoGeneral = d.Value;
            // Keeps the current row selected through the rebuild.
            Refrescar(_grid.CurrentRow?.Index ?? -1);
        }

        private void Pendientes()
        {
            // The dialog gets the line count; on OK it reports either a request to suspend the
            // current ticket or the pending ticket chosen to recover.
            using (var f = new TicketsPendientesForm(_s, _lineas.Count))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                if (f.SuspenderSolicitado) Suspender();
                else Recuperar(f.PendienteSeleccionado);
            }
            // Focus returns to the code box whichever way the dialog ended.
            _txtCodigo.Focus();
        }

        private void Suspender()
        {
            // An empty ticket is never saved.
            if (_lineas.Count == 0) return;
            try
            {
                // The lines go in a new list, so Limpiar clearing _lineas afterwards leaves the
                // saved list intact.
                _s.Pendientes.Guardar(new Pendiente
                {
                    UsuarioId = _s.Session.UsuarioActual.Id, DescuentoGeneral = _descuentoGeneral,
                    Total = _totales.Total, Lineas = new List<VentaLinea>(_lineas)
                });
                // A recovered ticket suspended again replaces its old entry instead of duplicating it.
                if (_pendienteId.HasValue) _s.Pendientes.Eliminar(_pendienteId.Value);
                // The screen is only cleared after the save succeeds; an exception keeps the
                // ticket on screen and shows the message.
                Limpiar();
                MessageBox.Show("Ticket suspendido. Recupérelo desde Pendientes (F9).", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void Recuperar(Pendiente p)
        {
            // Null when the pending ticket was deleted from another register meanwhile.
            if (p == null) { MessageBox.Show("El ticket pendiente ya no existe.", "Mi Veterinaria"); return; }
            // Loading replaces the current ticket, so unsaved lines need a Yes first.
            if (_lineas.Count > 0 && MessageBox.Show("El ticket actual se descartará. ¿Continuar?", "Mi Veterinaria",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _lineas.Clear();
            foreach (var l in p.Lineas)
            {
                // The stock is not stored with the pending ticket, so it is read again for display.
                l.ExistenciaDisponible = l.ProductoId > 0 ? (_s.Productos.ObtenerPorId(l.ProductoId)?.Existencia ?? 0m) : 0m;
                _lineas.Add(l);
            }
            _descuentoGeneral = p.DescuentoGeneral;
            // From here until Limpiar, charging or suspending refers to this pending entry.
            _pendienteId = p.Id; _pendienteNumero = p.Numero;
            // Payments typed for the discarded ticket are dropped.
            _pagos.Limpiar();
            Refrescar(0);
        }

        private void NuevoTicket()
        {
            if (_lineas.Count > 0 && MessageBox.Show("¿Descartar el ticket actual?", "Mi Veterinaria",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Limpiar();
            _txtCodigo.Focus();
        }

        private void Limpiar()
        {
            // Forgetting the pending id means the next charge or suspend treats the ticket as new.
            _lineas.Clear(); _descuentoGeneral = 0m; _pendienteId = null; _pendienteNumero = 0;
            _pagos.Limpiar();
            Refrescar();
        }

        private void Cobrar()
        {
            if (_lineas.Count == 0) { MessageBox.Show("Agregue al menos un producto.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var caja = _s.Session.CajaActual;
            if (caja == null) { MessageBox.Show("No hay caja abierta.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Validar returns null when the payments are acceptable; otherwise its message is
            // shown and the cash box gets focus.
            var error = _pagos.Validar();
            if (error != null) { MessageBox.Show(error, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); _pagos.EnfocarEfectivo(); return; }
            try
            {
                var usuario = _s.Session.UsuarioActual;
                // Cash received is read before Limpiar empties the payment boxes; the change comes
                // back from RegistrarVenta.
                decimal recibido = _pagos.Efectivo, cambio;
                // The pending id is passed along so the sale service can delete a recovered
                // pending ticket together with the sale.
                var venta = _s.Ventas.RegistrarVenta(_lineas, _pagos.Pagos(), _descuentoGeneral, usuario.Id, caja.Id, _pendienteId, out cambio);
                // The sale is stored: the screen is cleared at once so it cannot be charged twice.
                Limpiar();
                // Runs after the screen is cleared: if auditing or the preview throws, the message
                // is shown but the sale stays registered.
                _s.Auditoria.Registrar(usuario.Id, "venta", "ventas", venta.Id.ToString(), $"{venta.Folio} total {UiTheme.Money(venta.Total)}");
                var ticket = _s.Ventas.ConstruirTicket(venta, usuario.Nombre, recibido, cambio);
                // The preview title shows the folio and the change to hand back.
                using (var tp = new TicketPreviewForm(_s, ticket, $"Venta {venta.Folio}   Cambio: {UiTheme.Money(cambio)}")) tp.ShowDialog(this);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            _txtCodigo.Focus();
        }

        private void Refrescar(int seleccion = -1)
        {
            // The grid is rebuilt from _lineas on every refresh instead of being patched row by
            // row.
            _grid.Rows.Clear();
            foreach (var l in _lineas)
            {
                // A promotion tag takes precedence; wholesale is tagged only through EsMayoreo.
                string nombre = l.Nombre + (l.EsPromocion ? "  [promoción]" : EsMayoreo(l) ? "  [mayoreo]" : "");
                int i = _grid.Rows.Add(l.CodigoBarras, nombre, l.Cantidad.ToString("0.###"), UiTheme.Money(l.PrecioUnitario),
                    l.Descuento > 0 ? UiTheme.Money(l.Descuento) : "", UiTheme.Money(l.Importe), l.ExistenciaDisponible.ToString("0.###"));
                // Lines whose quantity exceeds their stock snapshot, possible on a recovered
                // ticket, are drawn in the danger colour.
                if (l.Cantidad > l.ExistenciaDisponible) _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Peligro;
            }
            // Selection goes to the product-name cell; indexes outside the grid leave nothing
            // selected.
            if (seleccion >= 0 && seleccion < _grid.Rows.Count) _grid.CurrentCell = _grid.Rows[seleccion].Cells[1];

            // Removing lines or lowering quantities never leaves a general discount above the ticket.
            _descuentoGeneral = Math.Min(_descuentoGeneral, _lineas.Sum(x => x.Importe));
            // Line amounts, discounts and tax all come from the sale service; the form only shows
            // them.
            _totales = _s.Ventas.CalcularTotales(_lineas, _descuentoGeneral);
            _lblSubtotal.Text = "Subtotal: " + UiTheme.Money(_totales.Subtotal);
            _lblDescuento.Text = "Descuento: " + UiTheme.Money(_totales.Descuento) + (_descuentoGeneral > 0 ? $" (general {UiTheme.Money(_descuentoGeneral)})" : "");
            _lblImpuesto.Text = "Impuesto: " + UiTheme.Money(_totales.Impuesto);
            _lblTotal.Text = UiTheme.Money(_totales.Total);
            // Setting Total makes the panel recompute its change or missing amount.
            _pagos.Total = _totales.Total;

            var caja = _s.Session.CajaActual;
            // A closed register and a missing user still build the status line, showing "Caja
            // cerrada" and an empty name.
            _lblEstado.Text = (caja == null ? "Caja cerrada" : $"Caja #{caja.Id}") + " · " + _s.Session.UsuarioActual?.Nombre
                + (_pendienteId.HasValue ? $" · Ticket pendiente #{_pendienteNumero}" : "")
                + $" · {_lineas.Count} partida(s)";
        }

        private static Label Resumen(Control padre, int top)
        {
            var l = new Label { Left = 12, Top = top, Width = 316, Height = 22, TextAlign = ContentAlignment.MiddleRight, ForeColor = UiTheme.Texto };
            padre.Controls.Add(l);
            return l;
        }

        private static DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            // Not sortable: row i must keep matching _lineas[i].
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private static Button Boton(string t, Color c, Action a)
        {
            // Every action button has the same size; the click simply calls the given action.
            var b = new Button { Text = t, Width = 172, Height = 44, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (_, __) => a();
            return b;
        }
    }

    /// <summary>
    /// Captura de pagos en efectivo, tarjeta y transferencia con el cambio en vivo. Applies the
    /// same rules as VentaService: card plus transfer may not exceed the total, everything together
    /// must cover it, and change comes only out of cash. Shared by VentaForm and
    /// CobroOrdenUnificadoForm.
    /// </summary>
    internal class PagosPanel : Panel
    {
        /// <summary>
        /// Each box is parsed by Leer on every edit.
        /// </summary>
        private readonly TextBox _efectivo, _tarjeta, _transferencia;
        private readonly Label _estado;
        /// <summary>
        /// Set only through Total, so every change recomputes the status label.
        /// </summary>
        private decimal _total;
        /// <summary>
        /// Raised at the end of every recalculation: on construction, when Total is set, on each
        /// text change and on Limpiar.
        /// </summary>
        public event EventHandler PagosCambiados;

        public PagosPanel()
        {
            Height = 210;
            _efectivo = Campo("Efectivo:", 0);
            _tarjeta = Campo("Tarjeta:", 44);
            _transferencia = Campo("Transferencia:", 88);
            var exacto = new Button { Text = "Exacto", Left = 232, Top = 0, Width = 84 };
            UiTheme.EstiloBoton(exacto, UiTheme.Acento); exacto.Height = 34; exacto.Font = UiTheme.FuenteBase;
            // Fills cash with what card and transfer leave unpaid.
            exacto.Click += (_, __) => { var resto = _total - (Leer(_tarjeta) ?? 0m) - (Leer(_transferencia) ?? 0m); _efectivo.Text = (resto > 0 ? resto : 0m).ToString("0.00"); _efectivo.Focus(); };
            Controls.Add(exacto);
            _estado = new Label { Left = 0, Top = 136, Width = 316, Height = 64, Font = UiTheme.FuenteGrande, TextAlign = ContentAlignment.MiddleRight };
            Controls.Add(_estado);
            Actualizar();
        }

        public decimal Total { get => _total; set { _total = value; Actualizar(); } }
        /// <summary>
        /// Unreadable text reads as zero.
        /// </summary>
        public decimal Efectivo => Leer(_efectivo) ?? 0m;

        public List<PagoInput> Pagos()
        {
            var lista = new List<PagoInput>();
            // Only positive amounts become payments, in cash, card, transfer order; unreadable
            // boxes are skipped as zero, so Validar is meant to run first.
            void Add(MetodoPago m, TextBox t) { var v = Leer(t) ?? 0m; if (v > 0) lista.Add(new PagoInput { Metodo = m, Monto = v }); }
            Add(MetodoPago.Efectivo, _efectivo); Add(MetodoPago.Tarjeta, _tarjeta); Add(MetodoPago.Transferencia, _transferencia);
            return lista;
        }

        /// <summary>Null when the payments cover the total; otherwise the reason they do not.</summary>
        public string Validar()
        {
            decimal? ef = Leer(_efectivo), ta = Leer(_tarjeta), tr = Leer(_transferencia);
            // A box with text that is not a number, or a negative amount, fails before any sum is
            // checked.
            if (ef == null || ta == null || tr == null || ef < 0 || ta < 0 || tr < 0) return "Escriba importes de pago válidos (cero o más).";
            if (ta + tr > _total) return "Tarjeta y transferencia no pueden superar el total: el cambio sólo se entrega en efectivo.";
            // Example: total 500, card 300, transfer 100, cash 50 sums to 450, so the message says
            // 50 is missing.
            if (ef + ta + tr < _total) return "El pago no cubre el total. Falta " + UiTheme.Money(_total - ef.Value - ta.Value - tr.Value) + ".";
            return null;
        }

        public void Limpiar() { _efectivo.Clear(); _tarjeta.Clear(); _transferencia.Clear(); Actualizar(); }
        public void EnfocarEfectivo() => _efectivo.Focus();

        private void Actualizar()
        {
            // Unreadable boxes count as zero here, while Validar below decides whether the entry
            // is acceptable.
            decimal ef = Leer(_efectivo) ?? 0m, noEf = (Leer(_tarjeta) ?? 0m) + (Leer(_transferencia) ?? 0m);
            var error = Validar();
            if (error == null)
            {
                // Cash only pays what card and transfer leave: total 500, card 200, cash 400 gives
                // 400 − 300 = 100 in change.
                decimal cambio = ef - Math.Max(0m, _total - noEf);
                _estado.Text = "Cambio: " + UiTheme.Money(cambio < 0 ? 0m : cambio); _estado.ForeColor = UiTheme.Exito;
            }
            else
            {
                decimal falta = _total - ef - noEf;
                // Shows the missing amount only when the payments are short and card plus transfer
                // stay within the total; other errors show a generic prompt.
                _estado.Text = falta > 0 && noEf <= _total ? "Falta: " + UiTheme.Money(falta) : "Revise los pagos";
                _estado.ForeColor = UiTheme.Peligro;
            }
            PagosCambiados?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fields sit 44 px apart; each box recomputes the status on every keystroke.
        /// </summary>
        private TextBox Campo(string texto, int top)
        {
            Controls.Add(new Label { Text = texto, Left = 0, Top = top + 6, Width = 110 });
            var t = new TextBox { Left = 112, Top = top, Width = 112, Font = UiTheme.FuenteGrande, TextAlign = HorizontalAlignment.Right };
            t.TextChanged += (_, __) => Actualizar();
            Controls.Add(t);
            return t;
        }

        // Blank is zero; text that is not a number (current culture or with a dot) gives null.
        private static decimal? Leer(TextBox t)
        {
            var s = t.Text.Trim();
            if (s.Length == 0) return 0m;
            decimal n;
            // The current culture is tried first, then the invariant one with a dot as decimal
            // separator.
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out n) ||
                decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out n)) return n;
            return null;
        }
    }
}
