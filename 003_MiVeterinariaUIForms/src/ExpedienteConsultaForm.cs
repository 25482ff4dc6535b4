/*
 * Shows one consultation's clinical record in a fixed dialog. It copies the given Consulta's
 * fields into text boxes, and on save writes the edited text and parsed numbers back into that
 * same object, passes it to the consultation service and logs an audit entry. The constructor
 * builds a header, a scrolling body and a footer, stacking the body controls with a vertical
 * offset passed by reference through Etiqueta, Campo and Area. Editing and saving require the
 * session's "consultas.gestionar" permission. Footer buttons open laboratory and prescription
 * dialogs for the same pet and consultation.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms;

/// <summary>Expediente / historia clinica de una consulta: veterinario, motivo, signos vitales,
/// sintomas, diagnostico, tratamiento y observaciones.</summary>
public class ExpedienteConsultaForm : Form
{
    private readonly AppServices _s;
    private readonly Consulta _consulta;
    private TextBox _veterinario = null!, _motivo = null!, _peso = null!, _temperatura = null!, _sintomas = null!,
        _diagnostico = null!, _tratamiento = null!, _observaciones = null!;

    public ExpedienteConsultaForm(AppServices s, Consulta consulta)
    {
        _s = s; _consulta = consulta;
        Text = "Expediente · " + consulta.Folio;
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(560, 660);
        BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

        var cab = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = UiTheme.Header };
        cab.Controls.Add(new Label { Text = "  🩺  " + consulta.MascotaNombre + "  ·  " + consulta.MascotaDescripcion, Left = 0, Top = 6, Width = 560, Height = 34, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });
        var servicios = string.Join(", ", consulta.Detalles.Select(d => d.ServicioNombre));
        cab.Controls.Add(new Label { Text = "  Dueño: " + (consulta.ClienteNombre ?? "—") + "   ·   " + consulta.Folio + (string.IsNullOrEmpty(servicios) ? "" : "   ·   " + servicios), Left = 0, Top = 44, Width = 560, Height = 28, ForeColor = Color.FromArgb(220, 235, 250), TextAlign = ContentAlignment.MiddleLeft });

        var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0, 0, 0, 8) };
        // y starts at 16 and each helper advances it: a Campo takes 76 pixels (24 for the label,
        // 52 for the box) and an Area takes 134. So the veterinarian box sits at 40, the motive
        // box at 116 and the weight row at 192.
        int y = 16;
        _veterinario = Campo(panel, "Veterinario que atiende", ref y);
        _motivo = Campo(panel, "Motivo de la consulta", ref y);
        Etiqueta(panel, "Peso (kg)                                   Temperatura (°C)", ref y);
        _peso = new TextBox { Left = 20, Top = y, Width = 240 }; _temperatura = new TextBox { Left = 280, Top = y, Width = 235 };
        panel.Controls.Add(_peso); panel.Controls.Add(_temperatura); y += 52;
        _sintomas = Area(panel, "Síntomas / motivo de consulta", ref y);
        _diagnostico = Area(panel, "Diagnóstico", ref y);
        _tratamiento = Area(panel, "Tratamiento indicado", ref y);
        _observaciones = Area(panel, "Observaciones", ref y);

        var pie = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = UiTheme.Panel };
        var btnGuardar = new Button { Text = "Guardar expediente", Left = 264, Top = 10, Width = 175, Height = 42 };
        var btnCancelar = new Button { Text = "Cerrar", Left = 447, Top = 10, Width = 95, Height = 42, DialogResult = DialogResult.Cancel };
        UiTheme.EstiloBoton(btnGuardar); UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
        btnGuardar.Click += (_, _) => Guardar();
        var btnLab = new Button { Text = "Laboratorio", Left = 12, Top = 10, Width = 125, Height = 42 };
        UiTheme.EstiloBoton(btnLab, UiTheme.Acento);
        // Each click looks up the pet by the consultation's MascotaId and opens the laboratory
        // dialog modally over this form. Any exception from the lookup or the dialog is shown as a
        // warning and this form stays open.
        btnLab.Click += (_, _) => { try { using var f = new LaboratorioForm(_s, _s.Mascotas.ObtenerPorId(_consulta.MascotaId), _consulta.Id); f.ShowDialog(this); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Laboratorio", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
        pie.Controls.Add(btnLab);
        pie.Controls.Add(btnGuardar); pie.Controls.Add(btnCancelar);
        var btnRec = new Button { Text = "Recetas", Left = 145, Top = 10, Width = 110, Height = 42 };
        UiTheme.EstiloBoton(btnRec, UiTheme.Acento);
        btnRec.Click += (_, _) => { try { using var f = new RecetasForm(_s, _s.Mascotas.ObtenerPorId(_consulta.MascotaId), _consulta.Id); f.ShowDialog(this); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Recetas", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
        pie.Controls.Add(btnRec);

        // The Fill panel is added before the footer and header because WinForms docks the
        // last-added controls first. The header and footer claim their edges and the body takes
        // the remaining space.
        Controls.Add(panel); Controls.Add(pie); Controls.Add(cab);
        CancelButton = btnCancelar;
        // Cargar must run after every text box above has been created, since it writes into all of
        // them.
        Cargar();
        // The permission gates only the save button and the text boxes; the Laboratorio and
        // Recetas buttons stay enabled either way.
        var editable = _s.Session.TienePermiso("consultas.gestionar");
        btnGuardar.Enabled = editable;
        foreach (var tb in new[] { _veterinario, _motivo, _peso, _temperatura, _sintomas, _diagnostico, _tratamiento, _observaciones })
            tb.ReadOnly = !editable;
    }

    private void Cargar()
    {
        _veterinario.Text = _consulta.Veterinario; _motivo.Text = _consulta.Motivo; _sintomas.Text = _consulta.Sintomas;
        _diagnostico.Text = _consulta.Diagnostico; _tratamiento.Text = _consulta.Tratamiento; _observaciones.Text = _consulta.Observaciones;
        // A null value shows as an empty box. Other values print with at most two decimals in the
        // current culture, so 12.50 appears as "12.5" or "12,5", which ParseNum reads back first.
        _peso.Text = _consulta.Peso?.ToString("0.##", CultureInfo.CurrentCulture) ?? "";
        _temperatura.Text = _consulta.Temperatura?.ToString("0.##", CultureInfo.CurrentCulture) ?? "";
    }

    private void Guardar()
    {
        // Any exception, including a ParseNum error for a non-numeric weight or temperature,
        // leaves the dialog open and shows its message.
        try
        {
            _consulta.Veterinario = _veterinario.Text; _consulta.Motivo = _motivo.Text; _consulta.Sintomas = _sintomas.Text;
            _consulta.Diagnostico = _diagnostico.Text; _consulta.Tratamiento = _tratamiento.Text; _consulta.Observaciones = _observaciones.Text;
            _consulta.Peso = ParseNum(_peso.Text, "peso"); _consulta.Temperatura = ParseNum(_temperatura.Text, "temperatura");
            _s.Consultas.GuardarExpediente(_consulta);
            // The audit entry is written only after GuardarExpediente returns without throwing. It
            // records the current user, the action key, the table name, the consultation id and
            // its folio.
            _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "consulta.expediente", "consultas", _consulta.Id.ToString(), _consulta.Folio);
            // Returning OK tells the caller the record was saved; closing through Cerrar yields
            // Cancel.
            DialogResult = DialogResult.OK; Close();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private static decimal? ParseNum(string s, string campo)
    {
        // Null and whitespace-only input both become an empty string, so an empty box stores null
        // rather than zero.
        s = (s ?? "").Trim();
        if (s.Length == 0) return null;
        // The current culture is tried first, matching how Cargar formats the values. The
        // invariant culture is the fallback. No thousands separator is accepted, so "38.5" under
        // a comma-decimal culture falls through to the invariant culture instead of reading 385.
        if (decimal.TryParse(s, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var d)) return d;
        if (decimal.TryParse(s, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d)) return d;
        // Text that neither culture accepts, such as "38 grados", ends here with a message naming
        // the field, which Guardar displays.
        throw new ArgumentException($"El {campo} debe ser un número.");
    }

    private static void Etiqueta(Panel p, string t, ref int y)
    { p.Controls.Add(new Label { Text = t, Left = 20, Top = y, Width = 510 }); y += 24; }

    /// <summary>
    /// Campo places a single-line box 24 pixels below its label and reserves 52 pixels for it, so
    /// consecutive fields land 76 pixels apart.
    /// </summary>
    private static TextBox Campo(Panel p, string t, ref int y)
    {
        Etiqueta(p, t, ref y);
        var tb = new TextBox { Left = 20, Top = y, Width = 515 };
        p.Controls.Add(tb); y += 52;
        return tb;
    }

    private static TextBox Area(Panel p, string t, ref int y)
    {
        Etiqueta(p, t, ref y);
        // Multiline with AcceptsReturn lets Enter insert line breaks in these boxes, and MaxLength
        // caps each text at 60000 characters.
        var tb = new TextBox { Left = 20, Top = y, Width = 515, Height = 100, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, MaxLength = 60000 };
        p.Controls.Add(tb); y += 110;
        return tb;
    }
}
