/*
 * Edits one veterinary prescription: patient, linked consultation, vet, licence, general
 * instructions and a grid of medicine rows, with buttons to save a draft, issue it and print a
 * PDF, or cancel it with a reason. The constructor builds the tabs, loads the lists and any
 * existing prescription, then calls ApplyState, which decides from permission and prescription
 * state what can be edited. Guardar turns the controls into a Receta, saves it, reloads `current`
 * from the service and reapplies state; Emitir and Anular add confirmations around the save or
 * cancel calls. `current` is shared by every step and is null until the first save. `dirty` is set
 * by change events and cleared after each save, and it decides whether closing asks for
 * confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    public sealed class RecetaEditForm : Form
    {
        /// <summary>
        /// `vet` is not a DropDownList, so any name can be typed; Guardar reads `vet.Text`, not the
        /// selected item.
        /// </summary>
        private readonly ComboBox patient=new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList, DisplayMember="Descripcion", Dock=DockStyle.Fill }, consultation=new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList, DisplayMember="Label", Dock=DockStyle.Fill }, vet=new ComboBox { Dock=DockStyle.Fill, DisplayMember="Nombre", MaxLength=200 };
        private readonly TextBox license=new TextBox { Dock=DockStyle.Fill, MaxLength=100 }, recipient=new TextBox { Dock=DockStyle.Fill, Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Vertical }, instructions=new TextBox { Dock=DockStyle.Fill, Multiline=true, AcceptsReturn=true, ScrollBars=ScrollBars.Vertical, MaxLength=30000 }, cancelReason=new TextBox { Dock=DockStyle.Fill, Multiline=true, ScrollBars=ScrollBars.Vertical, MaxLength=2000 };
        private readonly Label status=new Label { AutoSize=true, Padding=new Padding(10), MaximumSize=new System.Drawing.Size(600,0) };
        private readonly DataGridView medicines=new DataGridView { Dock=DockStyle.Fill, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill, AllowUserToAddRows=true, AllowUserToDeleteRows=true, RowHeadersVisible=true, BackgroundColor=System.Drawing.Color.White };
        /// <summary>
        /// `current` is null while the prescription has never been saved; `dirty` drives the
        /// discard prompt in FormClosing.
        /// </summary>
        private readonly Button save, issue, cancel, print; private readonly AppServices app; private Receta current; private bool dirty; private readonly bool puedeGestionar;
        /// <summary>
        /// When set, these lock the patient and consultation selectors in ApplyState and preselect
        /// their values.
        /// </summary>
        private readonly Mascota fixedPatient;
        private readonly int? fixedConsultation;
        public RecetaEditForm(AppServices app,Receta receta=null,Mascota mascota=null,int? consultaId=null) {
            this.app=app; current=receta; fixedPatient=mascota; fixedConsultation=consultaId;
            patient.FormattingEnabled=true;
            // For an issued prescription the combo shows the patient name stored on the
            // prescription instead of the pet's current description.
            patient.Format += (sender,e) => {
                if (current?.FechaEmision.HasValue==true && e.ListItem is Mascota m && m.Id==current.MascotaId) e.Value=current.PacienteNombre;
            };
            app.Recetas.Listar(mascota?.Id,"","");
            puedeGestionar=app.Session.TienePermiso("recetas.gestionar");
            Text=receta==null?"Nueva receta":receta.Folio; ClientSize=new System.Drawing.Size(1040,760); MinimumSize=new System.Drawing.Size(860,640); StartPosition=FormStartPosition.CenterParent; Font=UiTheme.FuenteBase; BackColor=UiTheme.Fondo;
            var tabs=new TabControl { Dock=DockStyle.Fill };
            var data=new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, AutoScroll=true, Padding=new Padding(16) };
            data.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,205)); data.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            Add(data,"Paciente",patient,46); Add(data,"Consulta vinculada",consultation,46); Add(data,"Propietario y dirección",recipient,85);
            Add(data,"Veterinario responsable",vet,46); Add(data,"Cédula profesional",license,46);
            Add(data,"Indicaciones generales",instructions,150); Add(data,"Motivo para anular",cancelReason,75);
            var note=new Label { Text="Las dosis e indicaciones las captura el veterinario. Emitir conserva los datos del paciente, propietario y clínica; no realiza cobros ni descuenta inventario.", Dock=DockStyle.Fill, AutoSize=true }; Add(data,"Antes de emitir",note,75);
            var dataTab=new TabPage("Datos e indicaciones"); dataTab.Controls.Add(data); tabs.TabPages.Add(dataTab);
            foreach(var h in new[]{"Medicamento / presentación","Dosis","Vía","Frecuencia","Duración"}) medicines.Columns.Add(h,h);
            medicines.Columns[0].FillWeight=170; medicines.DefaultCellStyle.WrapMode=DataGridViewTriState.True; medicines.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells;
            var medTab=new TabPage("Medicamentos"); medTab.Controls.Add(medicines);
            medTab.Controls.Add(new Label { Text="  Una fila por medicamento. Para emitir completa medicamento, dosis, frecuencia y duración. Selecciona la fila y pulsa Supr para quitarla.", Dock=DockStyle.Top, Height=54});
            tabs.TabPages.Add(medTab);
            var actions=new FlowLayoutPanel { Dock=DockStyle.Bottom, AutoSize=true, WrapContents=true, Padding=new Padding(10) };
            // Print is enabled only once FechaEmision is set (see ApplyState), so `current` is
            // non-null when it runs; ActionButton routes any exception to a warning box.
            save=RecetasForm.ActionButton("Guardar borrador",()=>Guardar(false)); issue=RecetasForm.ActionButton("Emitir y PDF",Emitir); print=RecetasForm.ActionButton("Imprimir / PDF",()=>RecetasForm.GuardarPdf(this,app,current.Id));
            cancel=RecetasForm.ActionButton("Anular receta",Anular);
            actions.Controls.Add(save); actions.Controls.Add(issue); actions.Controls.Add(print); actions.Controls.Add(cancel); actions.Controls.Add(RecetasForm.ActionButton("Cerrar",Close)); actions.Controls.Add(status);
            Controls.Add(tabs); Controls.Add(actions);
            var patients=app.Mascotas.Listar("",receta==null);
            // Clearing the selection first means a pet with no match leaves the combo empty
            // instead of showing the first list item. The handler is attached afterwards, so the
            // initial load does not mark the form dirty.
            patient.DataSource=patients; patient.SelectedItem=null; patient.SelectedItem=patients.FirstOrDefault(p=>p.Id==(receta?.MascotaId??mascota?.Id)); patient.SelectedIndexChanged += (s,e)=> { FillConsultations(); dirty=true; };
            // FillConsultations is called by hand because the SelectedIndexChanged handler was
            // attached after the initial selection.
            FillConsultations(); vet.Items.AddRange(app.Veterinarios.Listar(true).Cast<object>().ToArray());
            // SelectionChangeCommitted fires only on a user pick, so loading `vet.Text` below does
            // not overwrite the stored Cedula.
            vet.SelectionChangeCommitted += (s,e)=> { if(vet.SelectedItem is Veterinario v) license.Text=v.Cedula; };
            vet.Text=receta?.Veterinario??""; license.Text=receta?.Cedula; instructions.Lines=Lines(receta?.Indicaciones); cancelReason.Lines=Lines(receta?.MotivoAnulacion);
            if(receta!=null) foreach(var m in receta.Medicamentos) medicines.Rows.Add(m.Medicamento,m.Dosis,m.Via,m.Frecuencia,m.Duracion);
            // Change handlers are attached only after all values are loaded, so filling the form
            // does not count as an edit.
            foreach(Control c in new Control[]{vet,license,instructions,cancelReason}) c.TextChanged += (s,e)=>dirty=true;
            consultation.SelectedIndexChanged += (s,e)=>dirty=true; medicines.CellValueChanged += (s,e)=>dirty=true; medicines.UserDeletedRow += (s,e)=>dirty=true;
            // The discard prompt appears only for users with manage permission and only on a
            // user-initiated close; the default button is "No".
            ApplyState(); dirty=false; FormClosing += (s,e)=> { if(dirty && puedeGestionar && e.CloseReason==CloseReason.UserClosing && MessageBox.Show(this,"Hay cambios sin guardar. ¿Cerrar y descartarlos?","Recetas",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) e.Cancel=true; };
        }
        /// <summary>
        /// An Id of null marks the "no linked consultation" entry.
        /// </summary>
        private sealed class Choice { public int? Id { get; set; } public string Label { get; set; } }
        private void FillConsultations() {
            var items = new List<Choice> { new Choice { Label = "Sin consulta vinculada" } };
            Mascota p = patient.SelectedItem as Mascota;
            // Cancelled consultations are hidden unless one is the consultation this prescription
            // already links to, so an existing link still displays.
            if(p != null) items.AddRange(app.Consultas.ListarPorMascota(p.Id)
                .Where(c => c.Estado != "cancelada" || c.Id == current?.ConsultaId)
                .Select(c => new Choice { Id = c.Id, Label = c.Folio + " · " + c.FechaIngreso.ToString("dd/MM/yyyy") }));
            // An existing prescription's own link takes precedence over the consultation the form
            // was opened for.
            int? selected = current != null ? current.ConsultaId : fixedConsultation;
            consultation.DataSource = items;
            // Falls back to the "no consultation" entry when the id is null or not in the list.
            consultation.SelectedItem = items.FirstOrDefault(c => c.Id==selected) ?? items[0];
            Cliente owner = p?.ClienteId is int ownerId ? app.Clientes.ObtenerPorId(ownerId) : null;
            // Drafts and new prescriptions show live owner data from the client record; issued
            // ones show the owner snapshot stored on the prescription.
            string text = current?.FechaEmision==null
                ? (owner == null ? "Sin propietario asignado" : owner.Nombre + "\r\n" + owner.Direccion + "\r\n" + owner.Telefono)
                : current.PropietarioNombre + "\r\n" + current.PropietarioDireccion + "\r\n" + current.PropietarioTelefono;
            recipient.Lines=Lines(text);
        }
        private void ApplyState() {
            // Fields are editable only with manage permission and only while the prescription is
            // new or a draft.
            bool editable=puedeGestionar && (current==null || current.Estado=="borrador");
            // Patient and consultation can change only before the first save, and only when the
            // form was not opened from a fixed pet or consultation.
            patient.Enabled=editable && current==null && fixedPatient==null; consultation.Enabled=editable && current==null && !fixedConsultation.HasValue; vet.Enabled=editable; license.ReadOnly=!editable; instructions.ReadOnly=!editable; medicines.ReadOnly=!editable; medicines.AllowUserToAddRows=editable; medicines.AllowUserToDeleteRows=editable;
            // Cancelling is allowed for any saved prescription not already cancelled, drafts
            // included; the reason box is writable only then.
            save.Enabled=editable; issue.Enabled=editable; cancel.Enabled=puedeGestionar && current!=null && current.Estado!="anulada"; cancelReason.ReadOnly=!cancel.Enabled; print.Enabled=current?.FechaEmision!=null;
            // Example status: folio, state name and "Revisión 2", plus a note that the issued
            // content is kept whenever the state is not draft.
            status.Text=current==null?"Borrador sin guardar":current.Folio+" · "+current.EstadoNombre+" · Revisión "+current.Revision+(current.Estado!="borrador"?" · El contenido emitido se conserva.":"");
            Text=current?.Folio??"Nueva receta";
        }
        private void Guardar(bool emitir) {
            // Commits the cell being edited so its value is present in Rows before they are read.
            medicines.EndEdit();
            // The message reaches the user through Run as a warning box.
            if(!(patient.SelectedItem is Mascota m)) throw new InvalidOperationException("Selecciona el paciente.");
            // Id and Revision come from `current`, or 0 for a new prescription.
            var receta=new Receta { Id=current?.Id??0, Revision=current?.Revision??0, MascotaId=m.Id, ConsultaId=(consultation.SelectedItem as Choice)?.Id, Veterinario=vet.Text, Cedula=license.Text, Indicaciones=instructions.Text };
            foreach(DataGridViewRow r in medicines.Rows) if(!r.IsNewRow) {
                // Convert.ToString turns null cells into empty strings. A row is skipped only when
                // all five cells are empty, so a row holding only a medicine name is still saved.
                var values=r.Cells.Cast<DataGridViewCell>().Select(c=>Convert.ToString(c.Value).Trim()).ToArray();
                if(!values.All(string.IsNullOrEmpty)) receta.Medicamentos.Add(new MedicamentoReceta { Medicamento=values[0], Dosis=values[1], Via=values[2], Frecuencia=values[3], Duracion=values[4]});
            }
            // Reloading by the returned id refreshes folio, state and revision shown by
            // ApplyState.
            int id=app.Recetas.Guardar(receta,emitir); current=app.Recetas.Obtener(id); ApplyState(); dirty=false;
        }
        private void Emitir() {
            if(MessageBox.Show(this,"Revisa medicamentos, dosis, frecuencia, duración y datos del veterinario. Al emitir, la receta queda fija; para corregirla deberás anularla y crear otra. ¿Emitir?","Emitir receta",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return;
            // If Guardar throws, the exception stops the PDF step; otherwise `current` is the
            // freshly reloaded, issued prescription.
            Guardar(true); RecetasForm.GuardarPdf(this,app,current.Id);
        }
        private void Anular() {
            if(MessageBox.Show(this,"La receta se conservará como anulada. ¿Confirmar la anulación con el motivo escrito?","Anular receta",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return;
            // Sends the current revision and the typed reason, then reloads so ApplyState disables
            // cancelling for the now cancelled prescription.
            app.Recetas.Anular(current.Id,current.Revision,cancelReason.Text); current=app.Recetas.Obtener(current.Id); ApplyState(); dirty=false;
        }
        /// <summary>
        /// Appends a fixed-height row: the caption goes in column 0 and the control in column 1.
        /// </summary>
        private static void Add(TableLayoutPanel panel,string title,Control control,int height=46) { int row=panel.RowCount++; panel.RowStyles.Add(new RowStyle(SizeType.Absolute,height)); panel.Controls.Add(new Label { Text=title, Dock=DockStyle.Fill, TextAlign=System.Drawing.ContentAlignment.MiddleLeft },0,row); control.Margin=new Padding(4,5,4,5); panel.Controls.Add(control,1,row); }
        /// <summary>
        /// Normalizes CRLF and lone CR to LF before splitting; null gives one empty line.
        /// </summary>
        private static string[] Lines(string text)=>(text??"").Replace("\r\n","\n").Replace('\r','\n').Split('\n');
    }
}
