/*
 * A three-step wizard recovers a branch onto a computer that has no database yet. Step 0 requests
 * an emailed code. Step 1 verifies the code and lists the account's branches. Step 2 downloads and
 * installs the chosen branch's latest backup. The field paso drives both Mostrar, which rebuilds
 * the page for the current step, and Avanzar, which runs that step's work through Run on the
 * thread pool and moves paso forward only when the work succeeds. While work is in flight, ocupado
 * blocks further clicks and closing, and Restaurar stages everything in a sibling work folder that
 * it always deletes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using MiVeterinaria.Data;
using MiVeterinaria.Licensing;
using MiVeterinaria.Services;
using MiVeterinaria.UI.Controls;
using MiVeterinaria.UI.Transfers;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// "Recuperar información" on a computer with no database yet: the owner proves the email with
    /// a code, picks the branch, and its latest cloud backup is installed in the data folder before
    /// anything opens it. Returns OK once installed.
    /// </summary>
    public sealed class RecuperarSucursalForm : Form
    {
        /// <summary>
        /// Both services come from the static factories below, which pass no database.
        /// </summary>
        readonly EmailAccessService acceso = Acceso();
        readonly CloudBackupService nube = Nube(AppPaths.DataDirectory);
        readonly Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White }, footer = new Panel { Dock = DockStyle.Bottom, Height = 66, BackColor = AccessStyle.Soft };
        readonly Label error = new Label { Name = "ErrorRecuperar", Dock = DockStyle.Bottom, AutoSize = true, ForeColor = Color.FromArgb(170, 34, 34), Padding = new Padding(24, 6, 24, 6) };
        readonly Button accion = AccessStyle.Action("Enviar código"), cancelar = AccessStyle.Action("Cancelar");
        readonly TextBox correo = Input(254), codigo = Input(12);
        readonly DataGridView grid = new DataGridView { Name = "SucursalesRecuperar", AutoGenerateColumns = false, Height = 260 };
        /// <summary>
        /// email is the normalized address from step 0, mascara is the string RequestCode returns
        /// for step 1's text, and token is the owner token from VerifyCode, used in step 2.
        /// </summary>
        string email, mascara, token;
        /// <summary>
        /// Current step, 0 to 2. It indexes the title and button-text arrays in Mostrar, so it must
        /// stay within that range.
        /// </summary>
        int paso;
        /// <summary>
        /// True from the start of Run until its result is handled back on the UI thread.
        /// </summary>
        bool ocupado;

        public RecuperarSucursalForm()
        {
            Name = "RecuperarSucursal"; Text = "Recuperar información · Mi Veterinaria"; Icon = UiTheme.AppIcon; Font = AccessStyle.Font(10); BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(760, 600); MinimumSize = new Size(620, 480);
            correo.Name = "CorreoRecuperar"; codigo.Name = "CodigoRecuperar"; accion.Name = "AccionRecuperar"; cancelar.Name = "CancelarRecuperar";
            UiTheme.EstiloGrid(grid);
            // Each column's Name and DataPropertyName are the same, and they match the Fila
            // properties that the grid binds to.
            foreach (var c in new[] { new[] { "Negocio", "Negocio" }, new[] { "Sucursal", "Sucursal" }, new[] { "Respaldo", "Último respaldo en la nube" } })
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = c[0], DataPropertyName = c[0], HeaderText = c[1] });
            accion.Width = 230; cancelar.Width = 120; cancelar.BackColor = Color.White; cancelar.ForeColor = AccessStyle.Ink;
            footer.Controls.Add(accion); footer.Controls.Add(cancelar);
            footer.Resize += (a, b) => { accion.Location = new Point(footer.Width - accion.Width - 24, 13); cancelar.Location = new Point(24, 13); };
            accion.Click += (a, b) => Avanzar();
            cancelar.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };
            // Enter runs Avanzar for whichever step is showing.
            AcceptButton = accion;
            // The last control added docks first: footer sits at the bottom, error sits just above
            // it, and body fills what is left.
            Controls.Add(body); Controls.Add(error); Controls.Add(footer);
            // The label hides itself whenever its text is empty, so setting Text is how every
            // error is shown or cleared.
            error.Visible = false; error.TextChanged += (a, b) => error.Visible = error.Text.Length > 0;
            // A zero height with the client width caps the AutoSize label's width, so long
            // messages wrap instead of widening past the form.
            Resize += (a, b) => error.MaximumSize = new Size(ClientSize.Width, 0);
            // This also covers the title bar's close box, so the form cannot close while a
            // download or install is running.
            FormClosing += (a, e) => { if (ocupado) { e.Cancel = true; error.Text = "Espera a que termine la recuperación."; } };
            Mostrar();
            UiTheme.AjustarAlMonitor(this);
        }

        /// <summary>The owner's code without a database: RequestCode and VerifyCode use only the client and the pinned server key.</summary>
        public static EmailAccessService Acceso(string baseAddress = null) =>
            new EmailAccessService(null, null, null, null, new EmailAccessClient(baseAddress), MachineFingerprint.ObtenerCodigo(), ServerKeySettings.RsaModulus, ServerKeySettings.RsaExponent, ServerKeySettings.Fingerprint);

        /// <summary>The cloud account without a database: Businesses and DownloadLatest take the owner's token.</summary>
        public static CloudBackupService Nube(string datos, string baseAddress = null) =>
            new CloudBackupService(null, datos, typeof(RecuperarSucursalForm).Assembly.GetName().Version.ToString(3), true, baseAddress);

        /// <summary>
        /// Downloads the branch's latest full package and installs it as the data folder, which
        /// must have no database. The work folder sits beside the data folder, so the stage moves
        /// into place on the same disk; an empty data folder is removed first rather than parked.
        /// </summary>
        public static CloudReply Restaurar(CloudBackupService nube, string ownerToken, string branchId, string datos)
        {
            // The path is made full and its trailing separator removed so that a suffix yields a
            // sibling folder. For example, C:\Datos\ becomes C:\Datos and the work folder becomes
            // C:\Datos.recuperando- followed by 32 hex digits.
            datos = Path.GetFullPath(datos).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var trabajo = datos + ".recuperando-" + Guid.NewGuid().ToString("N");
            // The finally below deletes this folder recursively whether the restore succeeds or
            // throws; an IOException during that delete is ignored.
            Directory.CreateDirectory(trabajo);
            try
            {
                var zip = Path.Combine(trabajo, "respaldo.zip"); var stage = Path.Combine(trabajo, "datos");
                // The reply describes the account and branch. Its Branch is passed to
                // PrepareRestore and later names the branch in the success message.
                var cuenta = nube.DownloadLatest(ownerToken, branchId, zip);
                BackupPackageService.PrepareRestore(zip, stage, cuenta, cuenta.Branch);
                // Only an existing, empty data folder is removed. An IOException here is swallowed
                // and the install still runs.
                try { if (Directory.Exists(datos) && !Directory.EnumerateFileSystemEntries(datos).Any()) Directory.Delete(datos); } catch (IOException) { }
                // datos is touched only after the download and preparation succeed, so a failure
                // in those steps leaves it as it was.
                BackupPackageService.InstallRestore(stage, datos);
                return cuenta;
            }
            finally { try { Directory.Delete(trabajo, true); } catch (IOException) { } }
        }

        void Mostrar()
        {
            error.Text = "";
            // The reused inputs and grid are detached before the loop below disposes everything in
            // body, so they survive with their text and columns.
            foreach (Control c in new Control[] { correo, codigo, grid }) c.Parent?.Controls.Remove(c);
            while (body.Controls.Count > 0) body.Controls[0].Dispose();
            var page = AccessStyle.Stack(); page.Padding = new Padding(30, 20, 30, 12); body.Controls.Add(page);
            // Each step's title is picked by indexing with paso.
            AccessStyle.Add(page, AccessStyle.Copy(new[] { "Recuperar tu sucursal", "Código de verificación", "Elige la sucursal" }[paso], 18, true));
            accion.Text = new[] { "Enviar código", "Verificar", "Recuperar esta sucursal" }[paso];
            if (paso == 0)
            {
                AccessStyle.Add(page, AccessStyle.Copy("Trae a esta computadora el último respaldo en la nube de tu sucursal: ventas, inventario, expedientes y usuarios. Escribe el correo del dueño y te enviaremos un código.", 10));
                Campo(page, "Correo del dueño", correo);
            }
            else if (paso == 1)
            {
                AccessStyle.Add(page, AccessStyle.Copy("Enviamos un código a " + mascara + ". Escríbelo aquí; vence en unos minutos.", 10));
                Campo(page, "Código", codigo);
            }
            else
            {
                AccessStyle.Add(page, AccessStyle.Copy("Se instalará el último respaldo confirmado de la sucursal elegida. Después entra con los usuarios de siempre y, en Cuenta y sucursales, elige esa misma sucursal para que esta computadora sea su principal.", 10));
                AccessStyle.Add(page, grid);
                grid.Dock = DockStyle.Top;
            }
        }

        void Avanzar()
        {
            if (ocupado) return;
            error.Text = "";
            if (paso == 0)
            {
                var e = correo.Text;
                // Normalizing inside the work sends its exceptions to the error label. On success
                // the normalized address is kept for VerifyCode, the code box is cleared, and the
                // form moves to step 1.
                Run(() => { var n = EmailAccessService.NormalizeEmail(e); return (n, acceso.RequestCode(n)); }, r => { email = r.Item1; mascara = r.Item2; codigo.Text = ""; paso = 1; Mostrar(); });
            }
            else if (paso == 1)
            {
                // Control values are read here on the UI thread because the work lambda runs on
                // the thread pool.
                var c = codigo.Text; var e = email;
                // Verification and the business list run in one background job, so if either fails
                // the form stays on step 1.
                Run(() => { var t = acceso.VerifyCode(e, c).OwnerToken; return (t, nube.Businesses(t)); }, r =>
                {
                    // Mostrar clears the error label, so the empty-account message must be set
                    // after it.
                    token = r.Item1; paso = 2; Mostrar();
                    // Each business is flattened into one row per branch, and null Branches count
                    // as none. For example, businesses with 2 and 1 branches give 3 rows.
                    var filas = r.Item2.SelectMany(n => (n.Branches ?? new List<CloudBranchSummary>()).Select(b => new Fila(n, b))).ToList();
                    grid.DataSource = filas;
                    if (filas.Count == 0) error.Text = "Tu cuenta no tiene sucursales. Cancela y elige «Un negocio nuevo».";
                });
            }
            else
            {
                // CurrentRow is null when the list is empty.
                var f = grid.CurrentRow?.DataBoundItem as Fila;
                if (f == null) { error.Text = "Elige la sucursal que quieres recuperar."; return; }
                // Branches without a backup are turned away before the confirmation question.
                if (f.SinRespaldo) { error.Text = "Esa sucursal todavía no tiene respaldos en la nube."; return; }
                if (MessageBox.Show(this, "¿Recuperar " + f.Negocio + " · " + f.Sucursal + " en esta computadora con su respaldo del " + f.Respaldo + "?", "Mi Veterinaria", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                var t = token; var datos = AppPaths.DataDirectory;
                // The pickers' values are captured into locals before the background work uses
                // them.
                Run(() => Restaurar(nube, t, f.Id, datos), r =>
                {
                    // r is the reply that Restaurar returned, so the names come from the
                    // downloaded account data.
                    MessageBox.Show(this, "Se recuperó " + r.Branch.Business + " · " + r.Branch.Name + ". Entra con tus usuarios de siempre y vuelve a activar esta computadora donde haga falta.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK; Close();
                });
            }
        }

        /// <summary>trabajo runs on the thread pool; listo, or the error, comes back on the UI thread.</summary>
        void Run<T>(Func<T> trabajo, Action<T> listo)
        {
            // Disabling both buttons and setting ocupado stops another step from starting until
            // the result is handled.
            ocupado = true; UseWaitCursor = true; accion.Enabled = cancelar.Enabled = false;
            // ContinueWith runs whether the work faulted or not, so the buttons are always
            // re-enabled if the form still has a handle.
            Task.Run(trabajo).ContinueWith(t =>
            {
                try
                {
                    // Once the form is disposed or has no handle, nothing is marshalled back and
                    // the result is dropped.
                    if (IsDisposed || !IsHandleCreated) return;
                    // BeginInvoke can still throw InvalidOperationException if the handle goes
                    // away after the check; the catch below absorbs it.
                    BeginInvoke(new Action(() =>
                    {
                        ocupado = false; UseWaitCursor = false; accion.Enabled = cancelar.Enabled = true;
                        // GetBaseException unwraps the task's AggregateException. HTTP and
                        // cancellation failures show a fixed connectivity message; any other
                        // failure shows its own message.
                        var x = t.Exception?.GetBaseException();
                        if (x == null) listo(t.Result);
                        else error.Text = x is HttpRequestException || x is TaskCanceledException ? "No hay conexión con la nube. Revisa tu internet e intenta de nuevo." : x.Message;
                    }));
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// MaxLength is 254 for the email and 12 for the code.
        /// </summary>
        static TextBox Input(int max) => new TextBox { MaxLength = max, Font = AccessStyle.Font(12), Margin = new Padding(0, 0, 0, 16) };
        /// <summary>
        /// The caption's text also becomes the field's AccessibleName.
        /// </summary>
        static void Campo(TableLayoutPanel page, string etiqueta, Control campo) { AccessStyle.Add(page, AccessStyle.Copy(etiqueta, 10, true)); campo.AccessibleName = etiqueta; AccessStyle.Add(page, campo); }

        /// <summary>A branch of the owner's account as the list shows it.</summary>
        sealed class Fila
        {
            /// <summary>
            /// A null or empty LastBackupUtc marks the branch SinRespaldo and shows "Sin respaldo"
            /// in place of a date.
            /// </summary>
            public Fila(CloudBusiness n, CloudBranchSummary b) { Id = b.Id; Negocio = n.Name; Sucursal = b.Name; SinRespaldo = string.IsNullOrEmpty(b.LastBackupUtc); Respaldo = SinRespaldo ? "Sin respaldo" : TransferUi.Date(b.LastBackupUtc); }
            public string Id { get; }
            public string Negocio { get; }
            public string Sucursal { get; }
            public string Respaldo { get; }
            public bool SinRespaldo { get; }
        }
    }
}
