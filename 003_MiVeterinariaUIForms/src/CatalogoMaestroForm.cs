/*
 * Shows a dialog that explains how the product catalog is shared between branches and lets the
 * user start a cloud sync on demand. The branch role comes from the configuration flag
 * sucursal.es_matriz. The constructor uses it to pick the button caption, and Mostrar uses it to
 * pick the explanatory text. Mostrar fills the status label and disables the button when sync is
 * not configured. Sincronizar runs the sync on a background thread and posts the result back to
 * the UI thread, where the button is re-enabled and Mostrar runs again.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using MiVeterinaria.Services;

namespace MiVeterinaria.UI.Forms;

/// <summary>
/// Catálogo maestro de productos. Para la MATRIZ: publica el catálogo (productos y
/// precios) a las demás sucursales al sincronizar. Para SUCURSALES: información + jalar ahora
/// manual (además de que el cliente lo aplica solo en cada sincronización).
/// </summary>
public class CatalogoMaestroForm : Form
{
    private readonly AppServices _s;
    private Label _estado = null!;
    private Button _btn = null!;

    public CatalogoMaestroForm(AppServices s)
    {
        _s = s;
        Text = "Catálogo maestro";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(620, 380);
        MinimumSize = new Size(560, 340);
        BackColor = UiTheme.Fondo;
        Font = UiTheme.FuenteBase;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        var hdr = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Header };
        hdr.Controls.Add(new Label { Text = "  📦  Catálogo maestro", Dock = DockStyle.Fill, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });

        var cuerpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20), BackColor = UiTheme.Fondo };
        _estado = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10.5f), ForeColor = UiTheme.Texto };
        cuerpo.Controls.Add(_estado);

        var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(10), FlowDirection = FlowDirection.RightToLeft, BackColor = UiTheme.Panel };
        // The flag is read here only to choose the caption; Mostrar reads the same flag again to
        // choose the text. When the key is unset, both treat the branch as non-matrix (false).
        bool esMatriz = s.Config.GetBool("sucursal.es_matriz", false);
        _btn = new Button { Text = esMatriz ? "Publicar ahora" : "Actualizar ahora", Width = 170, Height = 40, Margin = new Padding(6) };
        UiTheme.EstiloBoton(_btn, UiTheme.Primario);
        _btn.Click += (_, _) => Sincronizar();
        pie.Controls.Add(_btn);
        var cerrar = new Button { Text = "Cerrar", Width = 120, Height = 40, Margin = new Padding(6) };
        UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
        cerrar.Click += (_, _) => Close();
        pie.Controls.Add(cerrar);

        // The Fill panel is added first so that, under WinForms docking order, it takes only the
        // space left after the bottom and top panels are placed.
        Controls.Add(cuerpo);
        Controls.Add(pie);
        Controls.Add(hdr);

        Mostrar();
    }

    private void Mostrar()
    {
        bool esMatriz = _s.Config.GetBool("sucursal.es_matriz", false);
        // Without a configured sync there is nothing to publish or pull, so the button is disabled
        // and the role text is skipped.
        if (!_s.Sync.EstaConfigurado)
        {
            _estado.ForeColor = UiTheme.Advertencia;
            _estado.Text = "Conecta la sincronización (nube) para usar el catálogo maestro.";
            _btn.Enabled = false;
            return;
        }
        if (esMatriz)
        {
            // Counts only sellable products among those returned by Listar(true); for example, 40
            // listed with 35 sellable shows 35.
            int n = 0;
            foreach (var p in _s.Productos.Listar(true))
                if (p.EsVendible) n++;
            _estado.ForeColor = UiTheme.Texto;
            _estado.Text =
                "Esta sucursal es la MATRIZ.\r\n\r\n" +
                $"Su catálogo ({n} productos de venta) se distribuye a las demás sucursales.\r\n" +
                "Los nombres y PRECIOS que definas aquí mandan en todas las sucursales.\r\n" +
                "Cada sucursal conserva su propio inventario (existencias).\r\n\r\n" +
                "El catálogo se publica solo al sincronizar; puedes forzarlo con \"Publicar ahora\".";
        }
        else
        {
            _estado.ForeColor = UiTheme.Texto;
            _estado.Text =
                "El catálogo (productos y precios) lo define la MATRIZ de tu cadena.\r\n\r\n" +
                "Se aplica automáticamente en esta sucursal al sincronizar: se actualizan nombres y precios,\r\n" +
                "y se dan de alta los productos nuevos (tu inventario/stock no se toca).\r\n\r\n" +
                "Puedes forzar la actualización con \"Actualizar ahora\".\r\n\r\n" +
                "Si esta sucursal debería ser la matriz, actívalo en Sincronización (nube).";
        }
    }

    private void Sincronizar()
    {
        // The button stays disabled until the background sync reports back, so repeated clicks
        // cannot start overlapping syncs.
        _btn.Enabled = false;
        _estado.ForeColor = UiTheme.TextoSuave;
        _estado.Text = "⏳ Sincronizando catálogo…";
        // The sync runs off the UI thread so the dialog stays responsive. IsBackground keeps the
        // thread from holding the process open after the application closes.
        var t = new Thread(() =>
        {
            var r = _s.Sync.SincronizarAhora();
            // Any exception from posting back, for instance when the form closes during the sync,
            // is discarded and the thread ends quietly.
            try
            {
                // Controls may only be touched on the UI thread, so the result is posted with
                // BeginInvoke. The handle check skips this when the form's window does not exist.
                if (IsHandleCreated) BeginInvoke(new Action(() =>
                {
                    _btn.Enabled = true;
                    // Mostrar runs after the button is re-enabled, so it can disable it again if
                    // sync is no longer configured.
                    Mostrar();
                    if (!r.Ok) MessageBox.Show(r.Mensaje, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            }
            catch { }
        }) { IsBackground = true };
        t.Start();
    }
}
