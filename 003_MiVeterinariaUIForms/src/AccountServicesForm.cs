/*
 * Runs a five-step page flow over one scrolling body panel: owner email, emailed code, business
 * and branch, services, and a final summary. Each step is drawn by Mostrar from paso, reusing the
 * same input controls so typed values survive going back and forth. Avanzar moves forward; network
 * calls go through Run, which works on the thread pool, keeps IsBusy set so buttons and closing
 * are blocked, and calls back on the UI thread. Activar may link this computer before it enables
 * the chosen services. The terminado flag makes Finished fire once, whether the form ends through
 * the footer buttons or by being closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using MiVeterinaria.Services;
using MiVeterinaria.UI.Controls;
using MiVeterinaria.UI.Transfers;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// The owner's cloud account on this computer: the owner's email and its code, the business
    /// and branch this computer becomes the primary of, then the services to turn on. Embedded as
    /// the first-run wizard's last step, ensureLocal creates the local account before anything
    /// needs it and freshLocalPassword gives its password; as a dialog, the signed-in user's
    /// password authorises the changes. Network calls run off the UI thread while IsBusy.
    /// </summary>
    public sealed class AccountServicesForm : Form
    {
        /// <summary>
        /// Step numbers; they also index the button-text and title arrays in Mostrar, so their
        /// order must match those arrays, and Listo falls to the switch's default case.
        /// </summary>
        const int Correo = 0, Codigo = 1, Sucursal = 2, Servicios = 3, Listo = 4;
        readonly AppServices _s;
        readonly IAccountServicesFlow flujo;
        readonly AccountServicesDefaults defaults;
        readonly Action<EmailServicesSetupDraft> ensureLocal;
        readonly Func<string> freshLocalPassword;
        readonly bool asistente;
        /// <summary>
        /// The footer and the error label dock to the bottom and the body fills what is left; see
        /// the order in which they are added below.
        /// </summary>
        readonly Panel body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White }, footer = new Panel { Dock = DockStyle.Bottom, Height = 66, BackColor = AccessStyle.Soft };
        readonly Label error = new Label { Name = "ErrorCuenta", Dock = DockStyle.Bottom, AutoSize = true, ForeColor = Color.FromArgb(170, 34, 34), Padding = new Padding(24, 6, 24, 6) };
        readonly Button accion = AccessStyle.Action("Continuar"), volver = AccessStyle.Action("Volver"), omitir = AccessStyle.Action("Omitir y empezar"), salir = AccessStyle.Action("Salir");
        readonly TextBox correo = Input(254), codigo = Input(12), negocioNuevo = Input(150), sucursalNueva = Input(100);
        readonly RadioButton conservar = Opcion("Seguir como principal de esta sucursal"), existente = Opcion("Una sucursal de mi cuenta (esta computadora la reemplaza como principal)"),
            agregar = Opcion("Agregar una sucursal a uno de mis negocios"), nuevo = Opcion("Un negocio nuevo con su primera sucursal");
        readonly ComboBox negocio = Lista(), sucursal = Lista();
        readonly CheckBox recuperacion = Casilla("Recuperación de acceso: si olvidas tu contraseña, te enviamos un código a este correo", true),
            nube = Casilla("Respaldo diario de esta sucursal en la nube", true), cortes = Casilla("Informe de cada corte de caja", true), diario = Casilla("Resumen diario", true),
            semanal = Casilla("Resumen semanal", false), alertas = Casilla("Alertas de inventario y de caja", true), traspasos = Casilla("Traspasos entre las sucursales del negocio (incluye el respaldo en la nube)", false);
        /// <summary>
        /// Hour the email reports are sent, limited to 0..23; values loaded by Precargar must stay
        /// in that range.
        /// </summary>
        readonly NumericUpDown hora = new NumericUpDown { Name = "HoraInformesCuenta", Minimum = 0, Maximum = 23, Value = 8, Width = 80, Font = AccessStyle.Font(11) };
        /// <summary>
        /// Starts empty so Count and lookups work before the first business list arrives.
        /// </summary>
        IReadOnlyList<CloudBusiness> negocios = new List<CloudBusiness>();
        /// <summary>
        /// Set by Link in Activar; once non-null, a retry on this screen skips linking, and the
        /// final page names this branch.
        /// </summary>
        CloudReply vinculada;
        /// <summary>
        /// mascara is the masked email returned by RequestCode; activados is the comma-joined list
        /// shown on the final page.
        /// </summary>
        string mascara, activados;
        int paso;
        /// <summary>
        /// terminado lets Finished fire only once; puedeConservar is computed when the branch step
        /// is drawn and read later by Eleccion.
        /// </summary>
        bool terminado, puedeConservar;

        public event Action<bool> BusyChanged;
        public event Action<AccountServicesFinish> Finished;
        public bool IsBusy { get; private set; }

        /// <summary>As a dialog for the signed-in user; addBranch presets "Agregar una sucursal".</summary>
        public AccountServicesForm(AppServices services, IAccountServicesFlow flow, bool addBranch)
            : this(services, () => flow, new AccountServicesDefaults { BranchPurpose = addBranch ? "new-branch" : null, NeedsLocalPassword = true }, null, null) { }

        /// <summary>The wizard's step: ensureLocal(choices) creates the local account (null choices when skipped).</summary>
        public AccountServicesForm(AppServices services, Func<IAccountServicesFlow> flowFactory, AccountServicesDefaults defaults, Action<EmailServicesSetupDraft> ensureLocal, Func<string> freshLocalPassword)
        {
            _s = services ?? throw new ArgumentNullException(nameof(services));
            // A null factory falls back to services.CuentaCompartida; if the flow it yields is
            // null, construction fails with ArgumentNullException, also through the dialog
            // constructor.
            flujo = (flowFactory ?? (() => services.CuentaCompartida))() ?? throw new ArgumentNullException(nameof(flowFactory));
            this.defaults = defaults ?? new AccountServicesDefaults { NeedsLocalPassword = true };
            // Wizard mode is inferred only from ensureLocal being non-null, and in that mode
            // Activar also calls freshLocalPassword.
            this.ensureLocal = ensureLocal; this.freshLocalPassword = freshLocalPassword; asistente = ensureLocal != null;
            Name = "CuentaServicios"; Text = "Cuenta y sucursales · Mi Veterinaria"; Icon = UiTheme.AppIcon; Font = AccessStyle.Font(10); BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(780, 620); MinimumSize = new Size(620, 500);
            correo.Name = "CorreoDuenoCuenta"; codigo.Name = "CodigoCuenta"; negocioNuevo.Name = "NegocioNuevoCuenta"; sucursalNueva.Name = "SucursalNuevaCuenta";
            negocio.Name = "NegocioCuenta"; sucursal.Name = "SucursalCuenta"; accion.Name = "AccionCuenta"; volver.Name = "VolverCuenta"; omitir.Name = "OmitirCuenta"; salir.Name = "SalirCuenta";
            // Prefills the owner email from the flow, then from the cloud account; Precargar only
            // fills it when both are missing.
            correo.Text = flujo.Owner ?? services.CuentaNube?.Owner ?? "";
            sucursalNueva.Text = this.defaults.Branch ?? "";
            // As a dialog, skipping just closes, so the button is relabelled and Salir is hidden.
            if (!asistente) { omitir.Text = "Ahora no"; salir.Visible = false; }
            accion.Width = 210; volver.Width = omitir.Width = 150; salir.Width = 100;
            volver.BackColor = omitir.BackColor = salir.BackColor = Color.White; volver.ForeColor = omitir.ForeColor = salir.ForeColor = AccessStyle.Ink;
            footer.Controls.AddRange(new Control[] { accion, volver, omitir, salir });
            // Keeps the main action 24 px from the right edge; the other buttons sit at fixed left
            // offsets (150-wide buttons plus a 10 px gap).
            footer.Resize += (a, b) => { accion.Location = new Point(footer.Width - accion.Width - 24, 13); volver.Location = new Point(24, 13); omitir.Location = new Point(184, 13); salir.Location = new Point(344, 13); };
            accion.Click += (a, b) => Avanzar(); volver.Click += (a, b) => Volver(); omitir.Click += (a, b) => Omitir(); salir.Click += (a, b) => Terminar(AccountServicesFinish.Closed);
            // CheckedChanged fires on both the radio being cleared and the one being set; only the
            // newly checked one triggers Opciones.
            foreach (var r in new[] { conservar, existente, agregar, nuevo }) r.CheckedChanged += (a, b) => { if (((RadioButton)a).Checked) Opciones(); };
            negocio.SelectedIndexChanged += (a, b) => Sucursales();
            // Together with the next handler, this keeps the rule that transfers imply cloud
            // backup: checking transfers checks cloud, unchecking cloud clears transfers.
            traspasos.CheckedChanged += (a, b) => { if (traspasos.Checked) nube.Checked = true; };
            nube.CheckedChanged += (a, b) => { if (!nube.Checked) traspasos.Checked = false; };
            // Loads saved choices before the first Mostrar so the first page already shows them.
            Precargar();
            // The footer and the error label claim their edges before the body fills the rest.
            Controls.Add(body); Controls.Add(error); Controls.Add(footer);
            // The label shows only while it has text, so clearing error.Text hides it.
            error.Visible = false; error.TextChanged += (a, b) => error.Visible = error.Text.Length > 0;
            // Caps the auto-sized label at the form width so long messages wrap.
            Resize += (a, b) => error.MaximumSize = new Size(ClientSize.Width, 0);
            FormClosing += (a, e) =>
            {
                // Closing during a network call is refused, because the pending result still has
                // to come back to this form.
                if (IsBusy) { e.Cancel = true; error.Text = "Estamos terminando la operación. Espera unos segundos."; return; }
                // Closing with the window button reports Closed; Terminar sets terminado before it
                // calls Close, so no second event comes from here.
                if (!terminado) { terminado = true; Finished?.Invoke(AccountServicesFinish.Closed); }
            };
            Mostrar();
        }

        /// <summary>Choices the wizard saved earlier (inicio.servicios.*), when there are any.</summary>
        void Precargar()
        {
            // Read yields null when the wizard has saved nothing.
            var d = EmailServicesSetupDraft.Read(_s.Config);
            if (d == null) return;
            recuperacion.Checked = d.Recovery; nube.Checked = d.Cloud; cortes.Checked = d.Cuts; diario.Checked = d.Daily; semanal.Checked = d.Weekly; alertas.Checked = d.Alerts; traspasos.Checked = d.Transfers; hora.Value = d.Hour;
            if (correo.Text.Length == 0) correo.Text = d.Email;
        }

        void Mostrar()
        {
            error.Text = "";
            // The inputs are detached before the page is disposed, so they keep their values between steps.
            foreach (Control c in new Control[] { correo, codigo, negocioNuevo, sucursalNueva, conservar, existente, agregar, nuevo, negocio, sucursal, recuperacion, nube, cortes, diario, semanal, alertas, traspasos, hora }) c.Parent?.Controls.Remove(c);
            while (body.Controls.Count > 0) body.Controls[0].Dispose();
            // Each step gets a fresh TableLayoutPanel; Campo and Ver depend on its row layout.
            var page = AccessStyle.Stack(); page.Padding = new Padding(30, 20, 30, 12); body.Controls.Add(page);
            // Back is offered only mid-flow; Volver sends Codigo and Sucursal to Correo and
            // Servicios to Sucursal.
            volver.Visible = paso == Codigo || paso == Sucursal || paso == Servicios;
            omitir.Visible = paso != Listo;
            accion.Text = new[] { "Enviar código", "Verificar", "Continuar", "Activar servicios", "Terminar" }[paso];
            // Enter triggers the main action only in the dialog; in the wizard AcceptButton is
            // left unset.
            if (!asistente) AcceptButton = accion;
            Titulo(page, new[] { "Correo del dueño", "Código de verificación", "Negocio y sucursal", "Servicios en línea", "Listo" }[paso]);
            // Read again on every draw, so a link made or lost elsewhere shows up.
            var actual = flujo.Linked;
            switch (paso)
            {
                case Correo:
                    Texto(page, "Una sola cuenta del dueño reúne sus negocios y sucursales. Escribe tu correo y te enviaremos un código para confirmar que tienes acceso.");
                    if (actual != null) Texto(page, "Esta computadora es la principal de " + actual.Branch.Business + " · " + actual.Branch.Name + ".", true);
                    Campo(page, "Correo del dueño", correo);
                    // An owner already on the flow counts as verified; the link skips the code
                    // step by listing businesses, which leads straight to the branch step.
                    if (flujo.Owner != null)
                    {
                        var seguir = new LinkLabel { Name = "SeguirCorreoVerificado", Text = "Seguir con " + flujo.OwnerMask + ", ya verificado", AutoSize = true, LinkColor = AccessStyle.Accent, Margin = new Padding(0, 0, 0, 12) };
                        seguir.LinkClicked += (a, b) => { if (!IsBusy) Run(() => flujo.ListBusinesses(), Negocios); };
                        AccessStyle.Add(page, seguir);
                    }
                    break;
                case Codigo:
                    Texto(page, "Enviamos un código a " + mascara + ". Escríbelo aquí; vence en unos minutos. Si no llega, revisa la carpeta de correo no deseado o vuelve a pedirlo.");
                    Campo(page, "Código", codigo);
                    break;
                case Sucursal:
                    Texto(page, "Elige qué sucursal atiende esta computadora. Cada sucursal conserva su inventario, caja y respaldos.");
                    conservar.Text = actual == null ? "" : "Seguir como principal de " + actual.Branch.Business + " · " + actual.Branch.Name;
                    // A preset purpose (the wizard's "Agregar sucursal") leaves only its option.
                    var forzado = defaults.BranchPurpose; var hay = negocios.Count > 0;
                    // Keeping the current link is offered only when this computer is linked and no
                    // purpose was preset.
                    puedeConservar = actual != null && forzado == null;
                    // Each option paired with whether it is shown; for example, a preset
                    // "new-branch" shows only agregar.
                    var opciones = new[] { (conservar, puedeConservar), (existente, forzado == null || forzado == "existing"), (agregar, forzado == null || forzado == "new-branch"), (nuevo, forzado == null || forzado == "new-business") };
                    // Using an existing business is impossible without businesses, so those
                    // options are disabled.
                    existente.Enabled = agregar.Enabled = hay;
                    foreach (var o in opciones) { AccessStyle.Add(page, o.Item1); o.Item1.Visible = o.Item2; }
                    // When no shown, enabled option is checked, one is picked: the preset purpose,
                    // else keep, else add a branch if businesses exist, else a new business.
                    // Example: not linked, no preset, two businesses gives agregar.
                    if (!opciones.Any(o => o.Item1.Checked && o.Item2 && o.Item1.Enabled))
                        (forzado == "existing" ? existente : forzado == "new-branch" ? agregar : forzado == "new-business" ? nuevo : puedeConservar ? conservar : hay ? agregar : nuevo).Checked = true;
                    // Warns when a preset purpose needs an existing business but the account has
                    // none.
                    if (forzado != null && negocios.Count == 0 && forzado != "new-business") Texto(page, "Tu cuenta todavía no tiene negocios. Configura primero la principal de tu negocio con este mismo correo.", true);
                    // All four fields are added; Opciones then hides those the chosen option does
                    // not use.
                    Campo(page, "Negocio", negocio); Campo(page, "Sucursal", sucursal); Campo(page, "Nombre del negocio", negocioNuevo); Campo(page, "Nombre de esta sucursal", sucursalNueva);
                    // Must run after the fields are added, since Ver needs them inside the page.
                    Opciones();
                    break;
                case Servicios:
                    // A summary from the defaults replaces the generic prompt.
                    Texto(page, string.IsNullOrEmpty(defaults.Summary) ? "Elige los servicios que quieres activar con " + flujo.OwnerMask + ". Podrás cambiarlos después." : defaults.Summary);
                    foreach (var c in new Control[] { recuperacion, nube, traspasos }) AccessStyle.Add(page, c);
                    Texto(page, "Informes por correo", true);
                    foreach (var c in new Control[] { cortes, diario, semanal, alertas }) AccessStyle.Add(page, c);
                    Campo(page, "Hora de envío (0 a 23)", hora);
                    break;
                default:
                    Texto(page, vinculada != null ? "Esta computadora es la principal de " + vinculada.Branch.Business + " · " + vinculada.Branch.Name + "." : "La cuenta quedó configurada con " + flujo.OwnerMask + ".", true);
                    Texto(page, "Activados: " + activados + ".");
                    Texto(page, "El respaldo local automático sigue activo en esta computadora.");
                    break;
            }
        }

        void Avanzar()
        {
            if (IsBusy) return;
            error.Text = "";
            switch (paso)
            {
                case Correo:
                    // Input is read here on the UI thread; the worker must not touch controls.
                    var email = correo.Text;
                    // On success the masked address is kept for the code page and any old code is
                    // cleared.
                    Run(() => flujo.RequestCode(email), m => { mascara = m; codigo.Text = ""; paso = Codigo; Mostrar(); });
                    break;
                case Codigo:
                    var code = codigo.Text;
                    // Verifying and listing run in one worker; a failed VerifyCode throws, so
                    // Negocios is skipped and the error is shown.
                    Run(() => { flujo.VerifyCode(code); return flujo.ListBusinesses(); }, Negocios);
                    break;
                case Sucursal:
                    // Here Eleccion only validates; its ArgumentException message is shown and the
                    // step stays. Activar computes the choice again.
                    try { Eleccion(); paso = Servicios; Mostrar(); } catch (ArgumentException x) { error.Text = x.Message; }
                    break;
                case Servicios: Activar(); break;
                default: Terminar(AccountServicesFinish.Completed); break;
            }
        }

        void Negocios(IReadOnlyList<CloudBusiness> lista)
        {
            // A null list is treated as no businesses.
            negocios = lista ?? new List<CloudBusiness>();
            // Taken before Clear, which drops the selection, so the same business stays selected
            // if it still exists.
            var elegido = (negocio.SelectedItem as Item)?.Id;
            negocio.Items.Clear();
            foreach (var n in negocios) negocio.Items.Add(new Item(n.Id, n.Name));
            // Setting the selection raises SelectedIndexChanged, which refills the branches
            // through Sucursales.
            negocio.SelectedItem = negocio.Items.Cast<Item>().FirstOrDefault(i => i.Id == elegido) ?? negocio.Items.Cast<Item>().FirstOrDefault();
            paso = Sucursal; Mostrar();
        }

        void Sucursales()
        {
            sucursal.Items.Clear();
            // Looks the selected business up by Id; no match leaves the branch list empty.
            var n = negocios.FirstOrDefault(x => x.Id == (negocio.SelectedItem as Item)?.Id);
            // Shows the name with backup and primary status, e.g. "Centro · sin respaldo en la
            // nube · con principal", while Item keeps the plain name for Eleccion.
            foreach (var b in n?.Branches ?? new List<CloudBranchSummary>())
                sucursal.Items.Add(new Item(b.Id, b.Name, b.Name + (string.IsNullOrEmpty(b.LastBackupUtc) ? " · sin respaldo en la nube" : " · último respaldo " + TransferUi.Date(b.LastBackupUtc)) + (b.HasPrimary ? " · con principal" : "")));
            // Preselects the first branch so an existing-branch choice has a value.
            if (sucursal.Items.Count > 0) sucursal.SelectedIndex = 0;
        }

        /// <summary>Shows the fields the chosen option needs.</summary>
        void Opciones()
        {
            // Radio events can fire off this step; the fields only exist on the branch page.
            if (paso != Sucursal) return;
            // Business list for existing or added branch; branch list only for existing; new
            // business name only for a new business; new branch name for both new cases.
            Ver(negocio, existente.Checked || agregar.Checked);
            Ver(sucursal, existente.Checked);
            Ver(negocioNuevo, nuevo.Checked);
            Ver(sucursalNueva, agregar.Checked || nuevo.Checked);
        }

        /// <summary>A field and its caption (the label in the row before it) shown or hidden together.</summary>
        static void Ver(Control campo, bool visible)
        {
            // Fields not currently inside a page, such as detached ones, are left alone.
            var page = campo.Parent as TableLayoutPanel;
            if (page == null) return;
            campo.Visible = visible;
            var fila = page.GetRow(campo);
            // Campo puts the caption in column 0 of the row above the field; the first row has no
            // caption to hide.
            var titulo = fila > 0 ? page.GetControlFromPosition(0, fila - 1) : null;
            if (titulo is Label) titulo.Visible = visible;
        }

        /// <summary>The chosen purpose (null: keep the current link) with the business and branch Link takes.</summary>
        (string proposito, string negocio, string sucursal, string nombre) Eleccion()
        {
            // The radio can stay checked from an earlier draw after keeping stopped being allowed,
            // so both are required.
            if (conservar.Checked && puedeConservar)
            {
                // Re-reads the link, which may have been removed since the page was drawn.
                var l = flujo.Linked ?? throw new ArgumentException("Esta computadora ya no está vinculada. Elige otra opción.");
                // A null purpose tells Activar not to call Link.
                return (null, l.Branch.BusinessId, l.Branch.Id, l.Branch.Name);
            }
            var n = negocio.SelectedItem as Item; var s = sucursal.SelectedItem as Item;
            if (existente.Checked)
            {
                if (n == null || s == null) throw new ArgumentException("Elige el negocio y la sucursal.");
                // Existing branch: business id, branch id and the branch's plain name.
                return ("existing", n.Id, s.Id, s.Nombre);
            }
            if (agregar.Checked)
            {
                if (n == null) throw new ArgumentException("Elige el negocio.");
                if (string.IsNullOrWhiteSpace(sucursalNueva.Text)) throw new ArgumentException("Escribe el nombre de esta sucursal, por ejemplo Centro.");
                // For a new branch the third value is the typed name rather than an id, kept
                // untrimmed; only the display name is trimmed, e.g. " Centro " stays as is, nombre
                // is "Centro".
                return ("new-branch", n.Id, sucursalNueva.Text, sucursalNueva.Text.Trim());
            }
            if (nuevo.Checked)
            {
                if (string.IsNullOrWhiteSpace(negocioNuevo.Text) || string.IsNullOrWhiteSpace(sucursalNueva.Text)) throw new ArgumentException("Escribe el nombre del negocio y el de esta sucursal.");
                // For a new business the second value is the typed business name, not an id.
                return ("new-business", negocioNuevo.Text, sucursalNueva.Text, sucursalNueva.Text.Trim());
            }
            // Reached when no option is checked.
            throw new ArgumentException("Elige cómo conectar esta sucursal.");
        }

        /// <summary>
        /// Links this computer (once per screen, only when a chosen service needs the link) and
        /// turns the services on. The wizard creates the local account first.
        /// </summary>
        void Activar()
        {
            // Declared outside the try so the background work and its completion can use them.
            EmailServicesSetupDraft borrador; (string proposito, string negocio, string sucursal, string nombre) e; string clave;
            try
            {
                // Without an owner the verification has lapsed and the user must verify the email
                // again.
                var owner = flujo.Owner ?? throw new InvalidOperationException("Verifica de nuevo el correo del dueño.");
                e = Eleccion();
                // After a link made earlier on this screen, the draft keeps that branch's name
                // instead of the chosen one.
                borrador = new EmailServicesSetupDraft(owner, vinculada?.Branch.Name ?? e.nombre, recuperacion.Checked, nube.Checked, cortes.Checked, diario.Checked, semanal.Checked, alertas.Checked, (int)hora.Value, traspasos.Checked, e.proposito);
                // The wizard creates the local account from the draft before any network call and
                // then takes its password; as a dialog the user types it.
                if (asistente) { ensureLocal(borrador); clave = freshLocalPassword(); }
                else
                {
                    clave = PromptForm.Password(this, "Confirma tu contraseña", "Escribe tu contraseña de Mi Veterinaria para autorizar estos cambios.");
                    // A cancelled prompt stops quietly, with no error shown.
                    if (clave == null) return;
                }
            }
            catch (Exception x) { error.Text = x.Message; return; }
            // Links only if not yet linked here, a purpose was chosen, and a service needs it.
            // Example: only recovery checked gives no Link call.
            bool vincular = vinculada == null && e.proposito != null && (borrador.Cloud || borrador.Reports || borrador.Transfers);
            Run(() =>
            {
                // vinculada is set before EnableServices runs, so if enabling fails, a retry does
                // not link again.
                if (vincular) vinculada = flujo.Link(e.negocio, e.sucursal, e.proposito, clave);
                // Blocks this pool thread on the returned task so its exception faults the Run
                // task and reaches the error label.
                flujo.EnableServices(borrador, clave).GetAwaiter().GetResult();
                return true;
            }, _ =>
            {
                // Example: recovery and cloud give "recuperación de acceso, respaldo en la nube";
                // with none chosen the text is empty.
                activados = string.Join(", ", new[] { borrador.Recovery ? "recuperación de acceso" : null, borrador.Cloud ? "respaldo en la nube" : null, borrador.Reports ? "informes por correo" : null, borrador.Transfers ? "traspasos" : null }.Where(x => x != null));
                paso = Listo; Mostrar();
            });
        }

        void Volver()
        {
            if (IsBusy) return;
            // From Codigo or Sucursal this returns to the email step, not to the code.
            paso = paso == Servicios ? Sucursal : Correo;
            Mostrar();
        }

        /// <summary>In the wizard the local account is still created, with the services skipped.</summary>
        void Omitir()
        {
            if (IsBusy) return;
            // The wizard still creates the local account, with null meaning no services; if that
            // fails, the error is shown and the step stays.
            if (asistente)
                try { ensureLocal(null); }
                catch (Exception x) { error.Text = x.Message; return; }
            Terminar(AccountServicesFinish.Skipped);
        }

        void Terminar(AccountServicesFinish resultado)
        {
            // Ignored during a call or after the first finish.
            if (IsBusy || terminado) return;
            terminado = true;
            Finished?.Invoke(resultado);
            // Only Completed maps to OK; Skipped and Closed both give Cancel. Close then reaches
            // FormClosing with terminado already set.
            if (!asistente) { DialogResult = resultado == AccountServicesFinish.Completed ? DialogResult.OK : DialogResult.Cancel; Close(); }
        }

        /// <summary>trabajo runs on the thread pool; listo, or the error, comes back on the UI thread.</summary>
        void Run<T>(Func<T> trabajo, Action<T> listo)
        {
            // Only one operation at a time.
            if (IsBusy) return;
            error.Text = ""; Ocupado(true);
            // The continuation runs whether the work succeeded or failed.
            Task.Run(trabajo).ContinueWith(t =>
            {
                try
                {
                    // The handle can still go away before BeginInvoke; the
                    // InvalidOperationException that BeginInvoke then throws is swallowed below.
                    if (IsDisposed || !IsHandleCreated) return;
                    BeginInvoke(new Action(() =>
                    {
                        // Cleared before listo runs, so Mostrar and further calls see the form as
                        // idle.
                        Ocupado(false);
                        if (IsDisposed) return;
                        // GetBaseException unwraps the task's AggregateException to the innermost
                        // error.
                        if (t.IsFaulted) error.Text = Mensaje(t.Exception.GetBaseException());
                        else listo(t.Result);
                    }));
                }
                catch (InvalidOperationException) { }
            });
        }

        void Ocupado(bool ocupado)
        {
            // Also disables every footer button and tells the host through BusyChanged.
            IsBusy = ocupado; UseWaitCursor = ocupado;
            accion.Enabled = volver.Enabled = omitir.Enabled = salir.Enabled = !ocupado;
            BusyChanged?.Invoke(ocupado);
        }

        /// <summary>
        /// Connection failures and timeouts get a generic offline message; any other error shows
        /// its own message.
        /// </summary>
        static string Mensaje(Exception x) =>
            x is HttpRequestException || x is TaskCanceledException || x is System.Net.WebException
                ? "No hay conexión con la nube. Revisa tu internet e intenta de nuevo."
                : x.Message;

        static TextBox Input(int max) => new TextBox { MaxLength = max, Dock = DockStyle.Top, Font = AccessStyle.Font(12), Margin = new Padding(0, 0, 0, 16) };
        static ComboBox Lista() => new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = AccessStyle.Font(11), Margin = new Padding(0, 0, 0, 16) };
        static RadioButton Opcion(string texto) => new RadioButton { Text = texto, AutoSize = true, Font = AccessStyle.Font(10), ForeColor = AccessStyle.Ink, Margin = new Padding(0, 0, 0, 8) };
        static CheckBox Casilla(string texto, bool marcado) => new CheckBox { Text = texto, Checked = marcado, AutoSize = true, Font = AccessStyle.Font(10), ForeColor = AccessStyle.Ink, Margin = new Padding(0, 0, 0, 8) };
        static void Titulo(TableLayoutPanel page, string texto) => AccessStyle.Add(page, AccessStyle.Copy(texto, 15, true));
        static void Texto(TableLayoutPanel page, string texto, bool fuerte = false) => AccessStyle.Add(page, AccessStyle.Copy(texto, 10, fuerte));
        /// <summary>
        /// Adds the caption row, then the field, and names the field for screen readers; Ver relies
        /// on this order.
        /// </summary>
        static void Campo(TableLayoutPanel page, string etiqueta, Control campo) { AccessStyle.Add(page, AccessStyle.Copy(etiqueta, 10, true)); campo.AccessibleName = etiqueta; AccessStyle.Add(page, campo); }

        /// <summary>A business or branch in a list: its id, its name and what the list shows.</summary>
        sealed class Item
        {
            public string Id { get; }
            public string Nombre { get; }
            readonly string texto;
            public Item(string id, string nombre, string texto = null) { Id = id; Nombre = nombre; this.texto = texto ?? nombre; }
            /// <summary>
            /// The ComboBox shows ToString, so the list shows texto while Id and Nombre stay plain.
            /// </summary>
            public override string ToString() => texto;
        }
    }
}
