/*
 * Shows a sale picked through BuscadorTickets, with its lines and payments, and cancels the whole
 * sale. MostrarDetalle reads the selected sale again whenever the grid selection changes or the
 * list reloads, and keeps it in _venta, which CancelarVenta acts on. Before cancelling, the form
 * checks the sale's state, the reason and the permission. It then splits the payments into cash
 * and other methods to word the confirmation, and calls the sales service with the open register's
 * id, or null. Last, it writes an audit entry and reloads the list.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Cancela una venta completa (permiso venta.cancelar): regresa los productos al inventario si
    /// se indica, y el efectivo cobrado sale de la caja abierta del usuario. Without an open
    /// register the cash refund is not recorded in any register.
    /// </summary>
    public class DevolucionesForm : Form
    {
        private readonly AppServices _s;
        private readonly BuscadorTickets _buscador;
        private TextBox _txtMotivo;
        private DataGridView _detalle;
        private CheckBox _chkReintegrar;
        private Label _lblPagos;
        /// <summary>
        /// The sale last loaded by MostrarDetalle; null when no row is selected or the load failed.
        /// </summary>
        private Venta _venta;

        public DevolucionesForm(AppServices s)
        {
            _s = s;
            Text = "Devoluciones"; Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 680);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Devoluciones y cancelación de ventas", Dock = DockStyle.Fill, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });

            _buscador = new BuscadorTickets(s);
            _buscador.Grid.SelectionChanged += (_, __) => MostrarDetalle();
            // Cargado covers reloads, including the one after a cancellation, so the panel shows
            // the sale's new state even if the selection event does not fire.
            _buscador.Cargado += MostrarDetalle;

            // Lines and payments of the selected ticket.
            var abajo = new Panel { Dock = DockStyle.Bottom, Height = 330 };
            _detalle = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_detalle);
            // Auto-sizing is off, so the widths given to each column are kept.
            _detalle.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _detalle.Columns.Add(BuscadorTickets.Col("Concepto", "Concepto", 300, fill: true));
            _detalle.Columns.Add(BuscadorTickets.Col("Cant", "Cant.", 80, right: true));
            _detalle.Columns.Add(BuscadorTickets.Col("Precio", "Precio", 120, right: true));
            _detalle.Columns.Add(BuscadorTickets.Col("Importe", "Importe", 130, right: true));
            _lblPagos = new Label { Dock = DockStyle.Top, Height = 50, Padding = new Padding(12, 6, 12, 0), ForeColor = UiTheme.Texto };

            var cancelar = new Panel { Dock = DockStyle.Bottom, Height = 120 };
            cancelar.Controls.Add(new Label { Text = "Motivo:", Left = 12, Top = 14, Width = 70 });
            _txtMotivo = new TextBox { Left = 84, Top = 10, Width = 520 };
            _chkReintegrar = new CheckBox { Text = "Regresar los productos al inventario", Left = 84, Top = 42, Width = 400, Checked = true };
            var btnCancelar = new Button { Text = "Cancelar venta", Left = 84, Top = 70, Width = 200 };
            UiTheme.EstiloBoton(btnCancelar, UiTheme.Peligro); btnCancelar.Height = 42;
            btnCancelar.Click += (_, __) => CancelarVenta();
            var btnCerrar = new Button { Text = "Cerrar", Left = 296, Top = 70, Width = 140, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave); btnCerrar.Height = 42;
            cancelar.Controls.AddRange(new Control[] { _txtMotivo, _chkReintegrar, btnCancelar, btnCerrar });
            CancelButton = btnCerrar;

            // The last docked control added is laid out first: the cancel panel takes the bottom,
            // the payments label the top, and the detail grid fills the rest of the lower panel.
            abajo.Controls.Add(_detalle); abajo.Controls.Add(_lblPagos); abajo.Controls.Add(cancelar);
            Controls.Add(_buscador.Grid); Controls.Add(abajo); Controls.Add(_buscador.Filtros); Controls.Add(header);
            UiTheme.AjustarAlMonitor(this);
            _buscador.Cargar();
        }

        private void MostrarDetalle()
        {
            var r = _buscador.Seleccionado;
            // A failed load clears _venta, so CancelarVenta cannot act on the sale that was shown
            // before.
            try { _venta = r == null ? null : _s.Ventas.ObtenerPorId(r.Id); }
            catch (Exception ex) { _venta = null; MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            _detalle.Rows.Clear();
            if (_venta == null) { _lblPagos.Text = "Seleccione un ticket."; return; }
            foreach (var d in _venta.Detalles)
                _detalle.Rows.Add(d.Descripcion, d.Cantidad.ToString("0.###"), UiTheme.Money(d.PrecioUnitario), UiTheme.Money(d.Subtotal));
            var pagos = string.Join(", ", _venta.Pagos.Select(p => p.Metodo + " " + UiTheme.Money(p.Monto)));
            // When there are no payments the joined text is empty, and "-" is shown instead.
            _lblPagos.Text = $"Ticket {_venta.Folio}   Total {UiTheme.Money(_venta.Total)}   Pagos: {(pagos.Length == 0 ? "-" : pagos)}"
                + (_venta.Estado == "cancelada" ? $"\nCANCELADA: {_venta.MotivoCancelacion}" : "");
        }

        private void CancelarVenta()
        {
            var v = _venta;
            if (v == null) { MessageBox.Show("Seleccione un ticket.", "Mi Veterinaria"); return; }
            // An already cancelled sale is refused before the reason or the permission is asked
            // for.
            if (v.Estado == "cancelada") { MessageBox.Show("La venta " + v.Folio + " ya está cancelada.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var motivo = _txtMotivo.Text.Trim();
            if (motivo.Length == 0) { MessageBox.Show("El motivo es obligatorio.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); _txtMotivo.Focus(); return; }
            // The permission check comes after the input checks, so it runs only for a request
            // that is otherwise complete.
            if (!PermisoHelper.Asegurar(_s, this, "venta.cancelar", "Cancelar venta")) return;

            var caja = _s.Session.CajaActual;
            // Methods are compared to the exact text "efectivo". Example: 300 in cash and 200 by
            // card give efectivo 300 and otros 200, so the warning names a 300 outflow and a 200
            // refund by the card's own means.
            decimal efectivo = v.Pagos.Where(p => p.Metodo == "efectivo").Sum(p => p.Monto);
            decimal otros = v.Pagos.Where(p => p.Metodo != "efectivo").Sum(p => p.Monto);
            var aviso = $"¿Cancelar la venta {v.Folio} por {UiTheme.Money(v.Total)}?";
            if (efectivo > 0) aviso += caja != null
                ? $"\n\nSe registrará una salida de {UiTheme.Money(efectivo)} en su caja abierta para devolver el efectivo."
                : $"\n\nNo hay caja abierta: el efectivo ({UiTheme.Money(efectivo)}) no quedará registrado como salida de caja.";
            if (otros > 0) aviso += $"\nLos pagos con tarjeta o transferencia ({UiTheme.Money(otros)}) se reembolsan por su medio.";
            if (MessageBox.Show(aviso, "Mi Veterinaria", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            try
            {
                int uid = _s.Session.UsuarioActual.Id;
                // caja?.Id passes null when no register is open; the checkbox decides whether
                // stock is returned.
                var res = _s.Ventas.Cancelar(v.Id, uid, motivo, _chkReintegrar.Checked, caja?.Id);
                // The audit text uses the values the service returned, not the ones computed for
                // the warning.
                _s.Auditoria.Registrar(uid, "venta.cancelar", "ventas", v.Id.ToString(),
                    $"{res.Folio} - {motivo}" + (res.EfectivoDevuelto > 0 ? $" - efectivo devuelto {UiTheme.Money(res.EfectivoDevuelto)}" : "") + (res.StockReintegrado ? " - existencias reintegradas" : ""));
                MessageBox.Show($"Venta {res.Folio} cancelada." + (res.EfectivoDevuelto > 0 ? $"\nEntregue {UiTheme.Money(res.EfectivoDevuelto)} en efectivo al cliente." : "")
                    + (res.StockReintegrado ? "\nLos productos regresaron al inventario." : ""), "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The reason is cleared only after a successful cancellation, so after an error it
                // can be sent again.
                _txtMotivo.Clear();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            // Runs after both success and failure, which reloads the list and, through Cargado,
            // the detail panel.
            _buscador.Cargar();
        }
    }
}
