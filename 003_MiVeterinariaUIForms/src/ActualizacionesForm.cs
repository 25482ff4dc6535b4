/*
 * Dialog over the update coordinator that shows the installed version, the current update status
 * and the notes of any pending release. It offers buttons to check for an update, to request an
 * install, or to close. It redraws itself on every Changed event from the coordinator and detaches
 * that handler when it closes. Installing here only records the request and closes the dialog with
 * OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiVeterinaria.UI.Forms;

public sealed class ActualizacionesForm : Form
{
    private readonly UpdateCoordinator updates;
    private readonly Button check; private readonly Button install;
    private readonly Label status = new() { Dock = DockStyle.Top, AutoSize = false, Height = 95, Padding = new Padding(16), BackColor = Color.White };
    private readonly TextBox notes = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

    public ActualizacionesForm(UpdateCoordinator updates)
    {
        this.updates = updates; Text = "Actualizaciones de Mi Veterinaria"; ClientSize = new Size(720, 510);
        MinimumSize = new Size(650, 470); StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.FuenteBase; BackColor = UiTheme.Fondo;
        var info = new Label { Text = "Versión instalada: " + updates.Current.ToString(3) + "\nEl programa busca y descarga automáticamente nuevas versiones al abrir y cada seis horas.", Dock = DockStyle.Top, Height = 76, Padding = new Padding(16) };
        var warn = new Label { Text = "Para instalar: cierra Mi Veterinaria en las otras cajas. " +
            "Se comprobará el archivo y se hará un respaldo verificado antes de instalar. " +
            "No se cerrarán otras aplicaciones ni se reiniciará Windows.", Dock = DockStyle.Bottom, Height = 88, Padding = new Padding(16) };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(12) };
        // The click only starts the check. Whether the buttons are enabled is decided in
        // RefreshState from Busy, not here.
        check = RecetasForm.ActionButton("Buscar actualización", async () => await updates.CheckAsync());
        install = RecetasForm.ActionButton("Instalar al cerrar", Install);
        buttons.Controls.Add(check); buttons.Controls.Add(install);
        buttons.Controls.Add(RecetasForm.ActionButton("Más tarde", Close));
        // Docked controls added later claim their edge first. So info takes the top with status
        // below it, buttons take the bottom with warn above them, and notes fills what is left.
        Controls.Add(notes); Controls.Add(warn); Controls.Add(buttons); Controls.Add(status); Controls.Add(info);
        // Subscribes first and then renders the current state directly, so the form is correct
        // before any event arrives.
        updates.Changed += RefreshState; RefreshState(this, EventArgs.Empty);
        // Detaches the handler so the coordinator stops calling into this closed form.
        FormClosed += (_, _) => updates.Changed -= RefreshState;
    }

    private void RefreshState(object? sender, EventArgs args)
    {
        // Changed can still fire after the form is disposed, so touching controls then is skipped.
        if (IsDisposed) return;
        status.Text = updates.Status;
        // Windows line breaks become '\n' before the split, so "a\r\nb" yields the lines "a" and
        // "b" with no stray '\r'.
        notes.Lines = (updates.Pending?.Release.Notes ?? "Cuando haya una versión nueva, aquí aparecerán sus cambios.")
            .Replace("\r\n", "\n").Split('\n');
        // Install needs a downloaded update (Ready), no running operation and install permission.
        // Check is blocked only while the coordinator is busy.
        check.Enabled = !updates.Busy; install.Enabled = updates.Ready && !updates.Busy && updates.CanInstall;
        if (updates.Ready && !updates.CanInstall) status.Text += "\nUn usuario con permiso de Configuración puede instalarla.";
    }

    private void Install()
    {
        if (MessageBox.Show(this, "Se cerrará esta ventana y Mi Veterinaria. Cierra el programa en todas las demás cajas antes de continuar. Se hará un respaldo y se instalará la versión descargada. ¿Continuar?",
            "Instalar actualización", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // The update is only requested here, and installation is deferred, matching the "Instalar
        // al cerrar" label. The default button is No, so any answer other than Yes aborts.
        updates.RequestInstall(); DialogResult = DialogResult.OK; Close();
    }
}
