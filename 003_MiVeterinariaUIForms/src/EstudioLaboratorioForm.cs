/*
 * Shows a dialog for creating or editing a laboratory study: the request details, a grid of result
 * parameters, free-text results, and PDF or image attachments. The constructor builds three tabs,
 * loads the pet and consultation lists, and copies any existing study into the controls. It then
 * attaches change handlers that set the shared dirty flag. AddFile and the remove button change
 * the attachments list bound to the file list box. Guardar builds a new EstudioLaboratorio from
 * the controls and hands it to the laboratory service; a successful save sets saved so the
 * unsaved-changes prompt on closing is skipped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Services;
namespace MiVeterinaria.UI.Forms;
/// <summary>
/// Pass a study to edit it, or null to create one; fixedPatient and consultaId lock the matching
/// selectors for a new study.
/// </summary>
public sealed class EstudioLaboratorioForm:Form{
 /// <summary>
 /// original is the study being edited, or null for a new one; editable decides whether any input
 /// or save button is enabled.
 /// </summary>
 readonly AppServices app; readonly EstudioLaboratorio? original; readonly bool editable;
 readonly ComboBox patient=new(){DropDownStyle=ComboBoxStyle.DropDownList,DisplayMember="Descripcion",Dock=DockStyle.Fill};
 readonly ComboBox consultation=new(){DropDownStyle=ComboBoxStyle.DropDownList,DisplayMember="Label",Dock=DockStyle.Fill};
 readonly ComboBox state=new(){DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill}; readonly TextBox name=Single(),provider=Single(),sample=Single(),vet=Single(),reason=Area(),result=Area(),interpretation=Area(),notes=Area();
 /// <summary>
 /// With the checkbox cleared, the sample date is stored as null rather than the shown value.
 /// </summary>
 readonly DateTimePicker sampleDate=new(){Format=DateTimePickerFormat.Custom,CustomFormat="dd/MM/yyyy HH:mm",ShowCheckBox=true,Dock=DockStyle.Fill};
 /// <summary>
 /// Grid rows hold Parámetro, Resultado, Unidad and Referencia in that column order, which Guardar
 /// reads by index.
 /// </summary>
 readonly DataGridView parameters=new(){Dock=DockStyle.Fill,AutoGenerateColumns=false,AllowUserToAddRows=true,AllowUserToDeleteRows=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};
 /// <summary>
 /// attachments is the list bound to the files list box, so adding or removing items updates the
 /// box. dirty records unsaved edits and saved records a successful save; both are read by the
 /// FormClosing handler.
 /// </summary>
 readonly BindingList<AdjuntoLaboratorio> attachments=new(); readonly ListBox files=new(){Dock=DockStyle.Fill,DisplayMember="Nombre"}; bool dirty;bool saved;
 public EstudioLaboratorioForm(AppServices app,EstudioLaboratorio? estudio=null,Mascota? fixedPatient=null,int? consultaId=null){
  // For a new study estudio?.Estado is null, so editable then depends only on the
  // "laboratorio.gestionar" permission; a cancelled study always opens read-only.
  this.app=app;original=estudio;app.Laboratorio.Listar(fixedPatient?.Id);editable=app.Session.TienePermiso("laboratorio.gestionar")&&estudio?.Estado!="cancelado";Text=estudio==null?"Nuevo estudio de laboratorio":$"{estudio.Folio} · {estudio.Nombre}";ClientSize=new(960,740);MinimumSize=new(800,580);StartPosition=FormStartPosition.CenterParent;Font=UiTheme.FuenteBase;BackColor=UiTheme.Fondo;AutoScaleMode=AutoScaleMode.Dpi;
  var tabs=new TabControl{Dock=DockStyle.Fill};var basic=new TabPage("Solicitud"){Padding=new(16),AutoScroll=true};var table=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,Padding=new(4)};table.ColumnStyles.Add(new(SizeType.Absolute,190));table.ColumnStyles.Add(new(SizeType.Percent,100));
  AddField(table,"Paciente",patient);AddField(table,"Consulta vinculada",consultation);AddField(table,"Nombre del estudio",name);AddField(table,"Laboratorio / proveedor",provider);AddField(table,"Tipo de muestra",sample);AddField(table,"Fecha de toma de muestra",sampleDate);AddField(table,"Veterinario responsable",vet);AddField(table,"Estado",state);reason.Height=76;notes.Height=90;AddField(table,"Motivo del estudio",reason,height:86);AddField(table,"Observaciones / cancelación",notes,height:100);basic.Controls.Add(table);tabs.TabPages.Add(basic);
  // The six rows hold the note, the parameter grid (45%), a label, the report box (28%), a label
  // and the interpretation box (27%).
  var results=new TabPage("Resultados"){Padding=new(14)};var rt=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6};rt.RowStyles.Add(new(SizeType.Absolute,34));rt.RowStyles.Add(new(SizeType.Percent,45));rt.RowStyles.Add(new(SizeType.Absolute,28));rt.RowStyles.Add(new(SizeType.Percent,28));rt.RowStyles.Add(new(SizeType.Absolute,28));rt.RowStyles.Add(new(SizeType.Percent,27));rt.Controls.Add(new Label{Text="Captura los valores y referencias del laboratorio. El sistema no interpreta resultados ni calcula rangos.",Dock=DockStyle.Fill},0,0);
  foreach(string c in new[]{"Parámetro","Resultado","Unidad","Referencia"})parameters.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=c,Name=c,MinimumWidth=90});UiTheme.EstiloGrid(parameters);parameters.ReadOnly=!editable;parameters.AllowUserToAddRows=editable;parameters.AllowUserToDeleteRows=editable;rt.Controls.Add(parameters,0,1);rt.Controls.Add(new Label{Text="Resultado / informe",Dock=DockStyle.Fill},0,2);rt.Controls.Add(result,0,3);rt.Controls.Add(new Label{Text="Interpretación del veterinario",Dock=DockStyle.Fill},0,4);rt.Controls.Add(interpretation,0,5);results.Controls.Add(rt);tabs.TabPages.Add(results);
  var filesPage=new TabPage("Archivos adjuntos"){Padding=new(16)};var filebar=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,Padding=new(8),WrapContents=true};filebar.Controls.Add(Button("Adjuntar PDF / imagen",AddFile,editable));filebar.Controls.Add(Button("Abrir archivo",OpenFile,true));filebar.Controls.Add(Button("Retirar archivo",()=>{if(this.files.SelectedItem is AdjuntoLaboratorio selected){this.attachments.Remove(selected);dirty=true;}},editable));var note=new Label{Text="Hasta 5 archivos, de 10 MB cada uno. Formatos: PDF, PNG y JPG. Se incluyen en el respaldo de la base de datos.",Dock=DockStyle.Top,Height=50};this.files.DataSource=attachments;filesPage.Controls.Add(this.files);filesPage.Controls.Add(filebar);filesPage.Controls.Add(note);tabs.TabPages.Add(filesPage);
  // The flow runs right to left, so Cerrar, added first, ends up at the far right.
  var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,WrapContents=true,Padding=new(12),FlowDirection=FlowDirection.RightToLeft};buttons.Controls.Add(Button("Cerrar",Close,true));buttons.Controls.Add(Button("Guardar estudio",Guardar,editable));buttons.Controls.Add(new Label{AutoSize=true,Text=estudio==null?"El estudio no genera un cobro. Cobra mediante los servicios de la consulta.":$"Revisión {estudio.Revision} · Los cambios quedan registrados. El paciente y la consulta se conservan.",MaximumSize=new(590,0),Padding=new(4,8,4,0)});
  Controls.Add(tabs);Controls.Add(buttons);
  // The patient id comes from the study, then fixedPatient, then 0; if no listed pet matches,
  // nothing is selected. fill rebuilds the consultation choices with "Sin consulta vinculada"
  // first. It omits cancelled consultations unless one is the study's own link, and falls back to
  // the first entry when the wanted id is absent. states lines up with the display items by index;
  // an unknown Estado gives -1 and is reset to 0.
  var pets=app.Mascotas.Listar("",estudio==null);patient.DataSource=pets;patient.SelectedItem=null;int id=estudio?.MascotaId??fixedPatient?.Id??0;patient.SelectedItem=pets.FirstOrDefault(p=>p.Id==id);Action fill=()=>{var p=patient.SelectedItem as Mascota;var choices=new List<ConsultationChoice>{new(){Id=null,Label="Sin consulta vinculada"}};if(p is not null)choices.AddRange(app.Consultas.ListarPorMascota(p.Id).Where(c=>c.Estado!="cancelada"||c.Id==estudio?.ConsultaId).Select(c=>new ConsultationChoice{Id=c.Id,Label=c.Folio+" · "+c.FechaIngreso.ToString("dd/MM/yyyy")}));consultation.DataSource=choices;int? selected=estudio is null?consultaId:estudio.ConsultaId;consultation.SelectedItem=choices.FirstOrDefault(c=>c.Id==selected)??choices[0];};patient.SelectedIndexChanged+=(_,_)=>{fill();dirty=true;};fill();state.Items.AddRange(new object[]{"Pendiente","En proceso","Completado","Cancelado"});var states=new[]{"pendiente","en_proceso","completado","cancelado"};state.SelectedIndex=estudio is null?0:Array.IndexOf(states,estudio.Estado);if(state.SelectedIndex<0)state.SelectedIndex=0;
  // An existing study is loaded into the controls here. The patient and consultation selectors
  // stay disabled when editing, or when the caller fixed them, so those links cannot change.
  name.Text=estudio?.Nombre;provider.Text=estudio?.Laboratorio;sample.Text=estudio?.Muestra;vet.Text=estudio?.Veterinario??app.Session.UsuarioActual?.Nombre;reason.Text=estudio?.Motivo;notes.Text=estudio?.Observaciones;result.Text=estudio?.Resultado;interpretation.Text=estudio?.Interpretacion;sampleDate.Value=estudio?.FechaMuestra??DateTime.Now;sampleDate.Checked=estudio?.FechaMuestra is not null;if(estudio is not null){foreach(var p in estudio.Parametros)parameters.Rows.Add(p.Parametro,p.Valor,p.Unidad,p.Referencia);foreach(var a in estudio.Adjuntos)attachments.Add(a);}patient.Enabled=editable&&estudio is null&&fixedPatient is null;consultation.Enabled=editable&&estudio is null&&!consultaId.HasValue;state.Enabled=editable;sampleDate.Enabled=editable;
  // dirty is cleared after loading so the initial values do not count as edits. Closing by the
  // user while editable, dirty and unsaved asks for confirmation; No is the default button, and
  // any answer but Yes cancels the close.
  foreach(var c in new[]{name,provider,sample,vet,reason,notes,result,interpretation}){c.ReadOnly=!editable;c.TextChanged+=(_,_)=>dirty=true;}state.SelectedIndexChanged+=(_,_)=>dirty=true;consultation.SelectedIndexChanged+=(_,_)=>dirty=true;sampleDate.ValueChanged+=(_,_)=>dirty=true;parameters.CellValueChanged+=(_,_)=>dirty=true;parameters.UserDeletedRow+=(_,_)=>dirty=true;dirty=false;FormClosing+=(_,e)=>{if(editable&&dirty&&!saved&&e.CloseReason==CloseReason.UserClosing&&MessageBox.Show(this,"Hay cambios sin guardar. ¿Cerrar y descartarlos?","Laboratorio",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)e.Cancel=true;};
 }
 /// <summary>
 /// Single-line fields accept 200 characters; multiline areas accept 60000.
 /// </summary>
 static TextBox Single()=>new(){Dock=DockStyle.Fill,MaxLength=200}; static TextBox Area()=>new(){Dock=DockStyle.Fill,Multiline=true,AcceptsReturn=true,ScrollBars=ScrollBars.Vertical,WordWrap=true,MaxLength=60000};
 /// <summary>
 /// Each call appends one row with a fixed height: the label goes in column 0 and the control in
 /// column 1.
 /// </summary>
 static void AddField(TableLayoutPanel panel,string label,Control control,int height=42){int row=panel.RowCount++;panel.RowStyles.Add(new(SizeType.Absolute,height));panel.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleLeft},0,row);control.Margin=new(4,5,4,5);panel.Controls.Add(control,1,row);}
 /// <summary>
 /// Exceptions thrown by the action are shown as a warning message. The InvalidOperationException
 /// checks in AddFile, OpenFile and Guardar therefore appear as messages to the user. The minimum
 /// width is the measured text width plus 32.
 /// </summary>
 Button Button(string text,Action action,bool enabled=true){var b=new Button{Text=text,AutoSize=true,Height=38,Enabled=enabled,Margin=new(4)};UiTheme.EstiloBoton(b);b.Padding=new(14,6,14,6);b.MinimumSize=new(TextRenderer.MeasureText(text,b.Font).Width+32,44);b.Click+=(_,_)=>{try{action();}catch(Exception ex){MessageBox.Show(this,ex.Message,"Laboratorio",MessageBoxButtons.OK,MessageBoxIcon.Warning);}};return b;}
 /// <summary>
 /// All selected files are staged first and only added at the end, so any failure adds none of
 /// them. For example, 3 stored files plus 3 selected makes 6, which exceeds 5 and rejects the
 /// whole selection before anything is read. Size is checked before reading the bytes. Name
 /// duplicates are compared case-insensitively against both stored and staged files, so
 /// "Informe.PDF" clashes with "informe.pdf".
 /// </summary>
 void AddFile(){using var dialog=new OpenFileDialog{Filter="Informes e imágenes|*.pdf;*.png;*.jpg;*.jpeg",Multiselect=true};if(dialog.ShowDialog(this)!=DialogResult.OK)return;if(attachments.Count+dialog.FileNames.Length>5)throw new InvalidOperationException("Se permiten hasta 5 archivos por estudio.");var staged=new List<AdjuntoLaboratorio>(); foreach(var path in dialog.FileNames){var info=new FileInfo(path);if(info.Length>LaboratorioService.MaximoAdjunto)throw new InvalidOperationException($"El archivo {info.Name} supera 10 MB.");var file=new AdjuntoLaboratorio{Nombre=info.Name,Contenido=File.ReadAllBytes(path)};LaboratorioService.ValidarAdjunto(file);if(Enumerable.Any(attachments.Concat(staged),x=>string.Equals(x.Nombre,file.Nombre,StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Ya existe un archivo con ese nombre.");staged.Add(file);}foreach(var file in staged)attachments.Add(file);dirty=true;}
 /// <summary>
 /// The bytes are written to a temporary file named with a new GUID that keeps the original
 /// extension. The shell then opens it with the program registered for that file type.
 /// </summary>
 void OpenFile(){if(files.SelectedItem is not AdjuntoLaboratorio stored)throw new InvalidOperationException("Selecciona un archivo.");if(original is not null)app.Laboratorio.Obtener(original.Id);else app.Laboratorio.Listar();LaboratorioService.ValidarAdjunto(stored);string path=Path.Combine(Path.GetTempPath(),"MiVeterinaria-Lab-"+Guid.NewGuid().ToString("N")+Path.GetExtension(stored.Nombre));File.WriteAllBytes(path,stored.Contenido);Process.Start(new ProcessStartInfo(path){UseShellExecute=true});}
 /// <summary>
 /// EndEdit commits the cell being edited so its value is read. Id and Revision are 0 for a new
 /// study. Math.Max maps an unselected state (-1) to "pendiente". Rows whose four cells are all
 /// blank are skipped, as is the grid's empty new row.
 /// </summary>
 void Guardar(){parameters.EndEdit();if(patient.SelectedItem is not Mascota p)throw new InvalidOperationException("Selecciona el paciente.");var e=new EstudioLaboratorio{Id=original?.Id??0,Revision=original?.Revision??0,MascotaId=p.Id,ConsultaId=(consultation.SelectedItem as ConsultationChoice)?.Id,Nombre=name.Text,Laboratorio=provider.Text,Muestra=sample.Text,Veterinario=vet.Text,Motivo=reason.Text,Resultado=result.Text,Interpretacion=interpretation.Text,Observaciones=notes.Text,FechaMuestra=sampleDate.Checked?sampleDate.Value:null,Adjuntos=attachments.ToList(),Estado=new[]{"pendiente","en_proceso","completado","cancelado"}[Math.Max(0,state.SelectedIndex)]};foreach(DataGridViewRow row in parameters.Rows){if(row.IsNewRow)continue;var values=row.Cells.Cast<DataGridViewCell>().Select(c=>Convert.ToString(c.Value)??"").ToArray();if(values.All(string.IsNullOrWhiteSpace))continue;e.Parametros.Add(new(){Parametro=values[0],Valor=values[1],Unidad=values[2],Referencia=values[3]});}
 // Saving over a study that was completado first requires confirming a rectification; declining
 // returns without saving.
 if(original?.Estado=="completado"&&MessageBox.Show(this,"Se registrará una nueva revisión de este resultado completado. ¿Guardar la rectificación?","Rectificar resultado",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
 // Choosing "Cancelado" requires confirmation. The service call runs before saved is set, so a
 // failed save leaves the form open with its unsaved-changes prompt still active.
 if(e.Estado=="cancelado"&&MessageBox.Show(this,"El estudio quedará cancelado y se conservará sin permitir cambios posteriores. ¿Continuar?","Cancelar estudio",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;app.Laboratorio.Guardar(e);saved=true;DialogResult=DialogResult.OK;Close();}
 /// <summary>
 /// A null Id stands for the "Sin consulta vinculada" choice and is stored as ConsultaId null.
 /// </summary>
 sealed class ConsultationChoice{public int? Id;public string Label{get;set;}=null!;}
}
