/*
 * The form manages local copies of the database. The constructor builds a settings panel, an error
 * banner, a grid of copies and action buttons, and Cargar fills them from _s.Config and the backup
 * folder. _copias holds the paths from ListarRespaldos in the same order as the grid rows, which
 * lets Sel map the current row back to a file. RespaldarAhora, Restaurar and Restablecer each
 * start with CrearRespaldoYPodar; Restaurar and Restablecer then close the form and ask for a
 * restart. After saving settings, Cargar rereads them so the screen shows what Config holds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Local backups: the settings of the daily copy, a copy now, the list of copies, restoring
    /// one, and the reset to the initial point. Restore and reset first keep a copy of the current
    /// data and ask the user to restart the program.
    /// </summary>
    public class RespaldoForm : Form
    {
        /// <summary>
        /// Service bundle supplying config, backup, maintenance, audit and session.
        /// </summary>
        private readonly AppServices _s;
        private TextBox _carpeta;
        private CheckBox _automatico;
        private NumericUpDown _conservar;
        private Label _lblUltimo, _lblError;
        private DataGridView _grid;
        /// <summary>
        /// Paths parallel to the grid rows. The list is replaced on every load and emptied when the
        /// folder can't be read, so Sel then returns null.
        /// </summary>
        private List<string> _copias = new List<string>();

        public RespaldoForm(AppServices s)
        {
            _s = s;
            Text = "Respaldo";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(820, 600);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var barra = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Header };
            barra.Controls.Add(new Label
            {
                Text = "  Respaldos de la información", Dock = DockStyle.Fill,
                ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft
            });

            var ajustes = new Panel { Dock = DockStyle.Top, Height = 150 };
            ajustes.Controls.Add(new Label { Text = "Carpeta de respaldos (vacío = carpeta de datos del programa)", Left = 16, Top = 10, Width = 600 });
            _carpeta = new TextBox { Left = 16, Top = 34, Width = 560 };
            ajustes.Controls.Add(_carpeta);
            var examinar = new Button { Text = "Examinar...", Left = 584, Top = 30, Width = 110 };
            UiTheme.EstiloBoton(examinar, UiTheme.Acento);
            examinar.Height = 32; examinar.Font = UiTheme.FuenteBase;
            examinar.Click += (o, e) =>
            {
                // Browsing starts at the path currently typed in the box, even if it has not been
                // saved.
                using (var d = new FolderBrowserDialog { Description = "Carpeta de respaldos", SelectedPath = _carpeta.Text })
                    if (d.ShowDialog(this) == DialogResult.OK) _carpeta.Text = d.SelectedPath;
            };
            ajustes.Controls.Add(examinar);
            _automatico = new CheckBox { Text = "Respaldar automáticamente una vez al día al abrir", Left = 16, Top = 72, Width = 400 };
            ajustes.Controls.Add(_automatico);
            ajustes.Controls.Add(new Label { Text = "Copias a conservar (0 = todas):", Left = 430, Top = 74, Width = 210 });
            // Cargar clamps the stored count into this 0 to 365 range, because NumericUpDown
            // throws if Value falls outside Minimum and Maximum.
            _conservar = new NumericUpDown { Left = 640, Top = 70, Width = 60, Minimum = 0, Maximum = 365 };
            ajustes.Controls.Add(_conservar);
            var guardar = new Button { Text = "Guardar ajustes", Left = 16, Top = 104, Width = 160 };
            UiTheme.EstiloBoton(guardar, UiTheme.Primario);
            guardar.Height = 36;
            guardar.Click += (o, e) => GuardarAjustes();
            ajustes.Controls.Add(guardar);
            _lblUltimo = new Label { Left = 190, Top = 112, Width = 500, ForeColor = UiTheme.TextoSuave };
            ajustes.Controls.Add(_lblUltimo);

            // The reason for a failed automatic backup at this opening, shown until the program
            // restarts or a manual backup succeeds.
            _lblError = new Label
            {
                Dock = DockStyle.Top, Height = 44, Padding = new Padding(12, 4, 12, 4), ForeColor = Color.White,
                BackColor = UiTheme.Peligro, Text = _s.ErrorRespaldoAutomatico ?? "", Visible = !string.IsNullOrEmpty(_s.ErrorRespaldoAutomatico)
            };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Archivo", "Copia", 300, fill: true));
            _grid.Columns.Add(Col("Fecha", "Fecha", 170));
            _grid.Columns.Add(Col("Tamano", "Tamaño", 110));
            // Row order must stay the order of _copias, which Sel relies on.
            foreach (DataGridViewColumn c in _grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            pie.Controls.Add(Boton("Respaldar ahora", UiTheme.Exito, 170, RespaldarAhora));
            pie.Controls.Add(Boton("Restaurar copia", UiTheme.Advertencia, 170, Restaurar));
            pie.Controls.Add(Boton("Restablecer al punto inicial", UiTheme.Peligro, 250, Restablecer));

            // The last control added docks first: barra goes at the very top, then ajustes and
            // _lblError below it, pie at the bottom, and the grid fills the rest.
            Controls.Add(_grid);
            Controls.Add(pie);
            Controls.Add(_lblError);
            Controls.Add(ajustes);
            Controls.Add(barra);
            Cargar();
        }

        private void Cargar()
        {
            _carpeta.Text = _s.Config.RespaldoCarpeta;
            // When no setting is stored, automatic backup defaults to on and the count to keep
            // defaults to 14.
            _automatico.Checked = _s.Config.GetBool(ConfigKeys.RespaldoAutomatico, true);
            // A stored 500 shows as 365, and a stored -3 shows as 0.
            _conservar.Value = Math.Max(0, Math.Min(365, _s.Config.GetInt(ConfigKeys.RespaldoConservar, 14)));
            var ultimo = _s.Config.Get(ConfigKeys.RespaldoUltimo, "");
            // RespaldoUltimo is shown exactly as stored; RespaldarAhora writes it as yyyy-MM-dd.
            _lblUltimo.Text = "Último respaldo: " + (ultimo == "" ? "ninguno" : ultimo);
            CargarCopias();
        }

        /// <summary>The folder in effect: the saved one, or the program's default.</summary>
        private string Carpeta()
        {
            // This reads the saved setting, not the text box, so a typed but unsaved folder has no
            // effect until Guardar ajustes.
            var c = _s.Config.RespaldoCarpeta;
            return string.IsNullOrWhiteSpace(c) ? AppPaths.DefaultBackupsDirectory : c;
        }

        private void CargarCopias()
        {
            // Rows are cleared before the read, so a failure leaves both the grid and _copias
            // empty.
            _grid.Rows.Clear();
            try
            {
                _copias = _s.Backup.ListarRespaldos(Carpeta());
                foreach (var f in _copias)
                {
                    var info = new FileInfo(f);
                    // The text after the prefix is parsed against the pattern. If it doesn't
                    // match, the file's last write time is shown instead, to the minute.
                    DateTime fecha;
                    // The name carries the copy's time: miveterinaria-yyyyMMdd-HHmmss.db.
                    var texto = DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f).Substring("miveterinaria-".Length),
                        "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha)
                        ? fecha.ToString("dd/MM/yyyy HH:mm:ss") : info.LastWriteTime.ToString("dd/MM/yyyy HH:mm");
                    // Size is shown in kilobytes with no decimals: 2,560,000 bytes is 2,500 KB.
                    _grid.Rows.Add(info.Name, texto, (info.Length / 1024.0).ToString("N0") + " KB");
                }
            }
            catch (Exception ex)
            {
                _copias = new List<string>();
                MessageBox.Show("No se pudo leer la carpeta de respaldos. " + ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private string Sel()
        {
            // No current row gives -1, and the bounds check returns null for any index that has no
            // matching path.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return i < 0 || i >= _copias.Count ? null : _copias[i];
        }

        private void GuardarAjustes()
        {
            try
            {
                var carpeta = _carpeta.Text.Trim();
                // A non-empty folder is created before saving, so a path that can't be created
                // aborts the save with its message. An empty value means the default folder.
                if (carpeta.Length > 0) Directory.CreateDirectory(carpeta);
                _s.Config.GuardarVarios(new Dictionary<string, string>
                {
                    [ConfigKeys.RespaldoCarpeta] = carpeta,
                    [ConfigKeys.RespaldoAutomatico] = _automatico.Checked ? "1" : "0",
                    [ConfigKeys.RespaldoConservar] = ((int)_conservar.Value).ToString(CultureInfo.InvariantCulture)
                });
                // The audit entry gets a null user id when no one is logged in, and it describes
                // the three settings in words.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual?.Id, "respaldo.ajustes", "configuracion", null,
                    (carpeta == "" ? "carpeta predeterminada" : carpeta) + "; automático " + (_automatico.Checked ? "sí" : "no") + "; conservar " + _conservar.Value);
                // Reloading shows the saved values and lists the copies found in the folder now in
                // effect.
                Cargar();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void RespaldarAhora()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // After the new copy is made, older copies are pruned down to the configured
                // count; 0 keeps all.
                var archivo = _s.Backup.CrearRespaldoYPodar(Carpeta(), _s.Config.GetInt(ConfigKeys.RespaldoConservar, 14));
                // Today's copy exists, so the automatic one is not repeated today.
                _s.Config.Guardar(ConfigKeys.RespaldoUltimo, DateTime.Now.ToString("yyyy-MM-dd"));
                _s.Auditoria.Registrar(_s.Session.UsuarioActual?.Id, "respaldo.crear", null, null, archivo);
                // A successful manual copy hides the automatic-backup error banner until the next
                // opening.
                _lblError.Visible = false;
                Cargar();
                MessageBox.Show("Respaldo creado:\n" + archivo, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo crear el respaldo. " + ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { Cursor = Cursors.Default; }
        }

        private void Restaurar()
        {
            var archivo = Sel();
            if (archivo == null) { MessageBox.Show("Selecciona la copia a restaurar.", "Mi Veterinaria"); return; }
            if (MessageBox.Show("Se reemplazará TODA la información actual por la de la copia:\n" + Path.GetFileName(archivo) +
                    "\n\nAntes se guardará una copia del estado actual. ¿Continuar?", "Mi Veterinaria",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                // 0 keeps every copy, so this safety copy never prunes the one being restored.
                var seguridad = _s.Backup.CrearRespaldoYPodar(Carpeta(), 0);
                // Restore runs only after the safety copy has been written; if that copy throws,
                // nothing is restored.
                _s.Backup.Restaurar(archivo);
                _s.Auditoria.Registrar(_s.Session.UsuarioActual?.Id, "respaldo.restaurar", null, null, archivo + " (copia previa: " + Path.GetFileName(seguridad) + ")");
                // The cursor is reset before the message box so the dialog doesn't show a wait
                // cursor.
                Cursor = Cursors.Default;
                MessageBox.Show("Copia restaurada. Cierra Mi Veterinaria y vuelve a abrirla para trabajar con la información restaurada.",
                    "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The form closes without reloading; the program must restart to work with the
                // restored data.
                Close();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                MessageBox.Show("No se pudo restaurar. " + ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Restablecer()
        {
            if (MessageBox.Show("Se borrarán ventas, consultas, mascotas, clientes, productos, compras, cajas y el resto de la operación. " +
                    "Se conservan los usuarios y la configuración.\n\nAntes se guardará una copia del estado actual. ¿Continuar?",
                    "Mi Veterinaria", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // A null result means the prompt was cancelled, and nothing is done.
            var confirmacion = PromptForm.Texto(this, "Restablecer al punto inicial", "Escribe RESTABLECER para confirmar:");
            if (confirmacion == null) return;
            // Only the exact uppercase word matches after trimming spaces; any other text stops
            // before the safety copy.
            if (confirmacion.Trim() != "RESTABLECER") { MessageBox.Show("No se restableció: el texto no coincide.", "Mi Veterinaria"); return; }
            try
            {
                Cursor = Cursors.WaitCursor;
                // Here too, 0 keeps every copy, so the safety copy prunes none.
                var seguridad = _s.Backup.CrearRespaldoYPodar(Carpeta(), 0);
                _s.Mantenimiento.RestablecerAlPuntoInicial();
                // The open register was deleted with the rest.
                _s.Session.CajaActual = null;
                // This entry stores the safety copy's full path, while Restaurar logs only its
                // file name.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual?.Id, "mantenimiento.restablecer", null, null, "Copia previa: " + seguridad);
                Cursor = Cursors.Default;
                MessageBox.Show("Información restablecida al punto inicial. Cierra Mi Veterinaria y vuelve a abrirla.",
                    "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                MessageBox.Show("No se pudo restablecer. " + ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static Button Boton(string t, Color c, int ancho, Action a)
        {
            // The FlowLayoutPanel positions each button in turn, so only size and margin are set
            // here.
            var b = new Button { Text = t, Width = ancho, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (o, e) => a();
            return b;
        }

        private static DataGridViewTextBoxColumn Col(string n, string h, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w };
            // fill lets the file-name column take the grid's leftover width.
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }
    }
}
