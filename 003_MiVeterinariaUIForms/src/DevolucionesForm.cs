using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Dtos;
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
        private DateTimePicker _dtDesde, _dtHasta;
        private TextBox _txtFolio, _txtMotivo;
        private DataGridView _grid, _detalle;
        private CheckBox _chkReintegrar;
        private Label _lblPagos;
        private List<VentaResumen> _datos = new List<VentaResumen>();
        private Venta _venta;

        public DevolucionesForm(AppServices s)
        {
            _s = s;
            Text = "Devoluciones"; Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 680);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Devoluciones y cancelación de ventas", Dock = DockStyle.Fill, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });

            var filtros = new Panel { Dock = DockStyle.Top, Height = 56 };
            filtros.Controls.Add(new Label { Text = "Del:", Left = 12, Top = 18, Width = 34 });
            _dtDesde = new DateTimePicker { Left = 48, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            filtros.Controls.Add(new Label { Text = "al:", Left = 178, Top = 18, Width = 28 });
            _dtHasta = new DateTimePicker { Left = 208, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            filtros.Controls.Add(new Label { Text = "Folio:", Left = 344, Top = 18, Width = 48 });
            _txtFolio = new TextBox { Left = 394, Top = 14, Width = 160 };
            _txtFolio.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Cargar(); } };
            var btnBuscar = new Button { Text = "Buscar", Left = 566, Top = 10, Width = 120 }; UiTheme.EstiloBoton(btnBuscar, UiTheme.Acento); btnBuscar.Height = 36;
            btnBuscar.Click += (_, __) => Cargar();
            filtros.Controls.AddRange(new Control[] { _dtDesde, _dtHasta, _txtFolio, btnBuscar });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Folio", "Folio", 130));
            _grid.Columns.Add(Col("Fecha", "Fecha", 150));
            _grid.Columns.Add(Col("Cajero", "Cajero", 200, fill: true));
            _grid.Columns.Add(Col("Total", "Total", 130, right: true));
            _grid.Columns.Add(Col("Estado", "Estado", 120));
            _grid.SelectionChanged += (_, __) => MostrarDetalle();

            // Lines and payments of the selected ticket.
            var abajo = new Panel { Dock = DockStyle.Bottom, Height = 330 };
            _detalle = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_detalle);
            _detalle.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _detalle.Columns.Add(Col("Concepto", "Concepto", 300, fill: true));
            _detalle.Columns.Add(Col("Cant", "Cant.", 80, right: true));
            _detalle.Columns.Add(Col("Precio", "Precio", 120, right: true));
            _detalle.Columns.Add(Col("Importe", "Importe", 130, right: true));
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

            abajo.Controls.Add(_detalle); abajo.Controls.Add(_lblPagos); abajo.Controls.Add(cancelar);
            Controls.Add(_grid); Controls.Add(abajo); Controls.Add(filtros); Controls.Add(header);
            UiTheme.AjustarAlMonitor(this);
            Cargar();
        }

        private void Cargar()
        {
            try
            {
                var folio = _txtFolio.Text.Trim();
                _datos = _s.Ventas.ListarTickets(_dtDesde.Value, _dtHasta.Value)
                    .Where(v => folio.Length == 0 || (v.Folio ?? "").IndexOf(folio, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); _datos = new List<VentaResumen>(); }
            _grid.Rows.Clear();
            foreach (var v in _datos)
            {
                int i = _grid.Rows.Add(v.Folio, v.Fecha.ToString("dd/MM/yyyy HH:mm"), v.UsuarioNombre, UiTheme.Money(v.Total), v.Estado);
                if (v.Estado == "cancelada") _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Peligro;
            }
            MostrarDetalle();
        }

        private VentaResumen Sel()
        {
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return (i < 0 || i >= _datos.Count) ? null : _datos[i];
        }

        private void MostrarDetalle()
        {
            var r = Sel();
            try { _venta = r == null ? null : _s.Ventas.ObtenerPorId(r.Id); }
            catch (Exception ex) { _venta = null; MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            _detalle.Rows.Clear();
            if (_venta == null) { _lblPagos.Text = "Seleccione un ticket."; return; }
            foreach (var d in _venta.Detalles)
                _detalle.Rows.Add(d.Descripcion, d.Cantidad.ToString("0.###"), UiTheme.Money(d.PrecioUnitario), UiTheme.Money(d.Subtotal));
            var pagos = string.Join(", ", _venta.Pagos.Select(p => p.Metodo + " " + UiTheme.Money(p.Monto)));
            _lblPagos.Text = $"Ticket {_venta.Folio}   Total {UiTheme.Money(_venta.Total)}   Pagos: {(pagos.Length == 0 ? "-" : pagos)}"
                + (_venta.Estado == "cancelada" ? $"\nCANCELADA: {_venta.MotivoCancelacion}" : "");
        }

        private void CancelarVenta()
        {
            var v = _venta;
            if (v == null) { MessageBox.Show("Seleccione un ticket.", "Mi Veterinaria"); return; }
            if (v.Estado == "cancelada") { MessageBox.Show("La venta " + v.Folio + " ya está cancelada.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var motivo = _txtMotivo.Text.Trim();
            if (motivo.Length == 0) { MessageBox.Show("El motivo es obligatorio.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); _txtMotivo.Focus(); return; }
            if (!PermisoHelper.Asegurar(_s, this, "venta.cancelar", "Cancelar venta")) return;

            var caja = _s.Session.CajaActual;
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
                var res = _s.Ventas.Cancelar(v.Id, uid, motivo, _chkReintegrar.Checked, caja?.Id);
                _s.Auditoria.Registrar(uid, "venta.cancelar", "ventas", v.Id.ToString(),
                    $"{res.Folio} - {motivo}" + (res.EfectivoDevuelto > 0 ? $" - efectivo devuelto {UiTheme.Money(res.EfectivoDevuelto)}" : "") + (res.StockReintegrado ? " - existencias reintegradas" : ""));
                MessageBox.Show($"Venta {res.Folio} cancelada." + (res.EfectivoDevuelto > 0 ? $"\nEntregue {UiTheme.Money(res.EfectivoDevuelto)} en efectivo al cliente." : "")
                    + (res.StockReintegrado ? "\nLos productos regresaron al inventario." : ""), "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtMotivo.Clear();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            Cargar();
        }

        private static DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            // Not sortable: row i must keep matching _datos[i].
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }
    }
}
