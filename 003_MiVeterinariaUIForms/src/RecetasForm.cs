/*
 * Lists prescriptions, optionally limited to one pet, filtered by search text and state, and opens
 * RecetaEditForm for new or selected ones. After each editor dialog closes, the list is reloaded.
 * Also holds the helpers the editor shares: ActionButton, Run and GuardarPdf.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Reports;

namespace MiVeterinaria.UI.Forms
{
    public sealed class RecetasForm : Form
    {
        private readonly DataGridView grid=new DataGridView { Dock=DockStyle.Fill, AutoGenerateColumns=false }; private readonly TextBox search=new TextBox { Width=240 }; private readonly ComboBox state=new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList, Width=140 }; private readonly Label count=new Label { AutoSize=true, Padding=new Padding(5) }; private readonly AppServices app; private readonly Mascota mascota; private readonly int? consultaId;
        public RecetasForm(AppServices app,Mascota mascota=null,int? consultaId=null) { this.app=app; this.mascota=mascota; this.consultaId=consultaId; Text="Recetas"+(mascota==null?"":" · "+mascota.Nombre); ClientSize=new System.Drawing.Size(1040,640); MinimumSize=new System.Drawing.Size(830,530); StartPosition=FormStartPosition.CenterParent; Font=UiTheme.FuenteBase; BackColor=UiTheme.Fondo;
            var top=new FlowLayoutPanel { Dock=DockStyle.Top, AutoSize=true, Padding=new Padding(12), WrapContents=true }; top.Controls.Add(new Label { Text=mascota==null?"Recetas veterinarias":"Recetas de "+mascota.Nombre, AutoSize=true, Font=UiTheme.FuenteTitulo, Margin=new Padding(0,4,20,4)});
            top.Controls.Add(search); state.Items.AddRange(new object[]{"Todos","Borrador","Emitida","Anulada"}); state.SelectedIndex=0; top.Controls.Add(state); top.Controls.Add(ActionButton("Buscar",Cargar)); top.Controls.Add(count);
            // RowIndex is -1 for the header row, so header double-clicks are ignored.
            UiTheme.EstiloGrid(grid); grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill; foreach(var h in new[]{"Folio","Creación","Paciente","Propietario","Veterinario","Estado"}) grid.Columns.Add(h,h); grid.Columns[0].FillWeight=70; grid.Columns[1].FillWeight=80; grid.Columns[5].FillWeight=60; grid.CellDoubleClick += (s,e)=> { if(e.RowIndex>=0) Run(Abrir); };
            var bottom=new FlowLayoutPanel { Dock=DockStyle.Bottom, AutoSize=true, Padding=new Padding(12), WrapContents=true};
            // Without manage permission only creating is blocked; existing prescriptions still
            // open, with the editor switched to read-only.
            var add=ActionButton("Nueva receta",Nueva); add.Enabled=app.Session.TienePermiso("recetas.gestionar"); bottom.Controls.Add(add); bottom.Controls.Add(ActionButton("Abrir receta",Abrir)); bottom.Controls.Add(ActionButton("Imprimir / PDF",Imprimir)); bottom.Controls.Add(ActionButton("Cerrar",Close));
            Controls.Add(grid); Controls.Add(bottom); Controls.Add(top); Cargar();
        }
        /// <summary>
        /// Minimum width is the measured text plus 32 pixels and minimum height 44. Clicks go
        /// through Run, so errors from any action show as a message.
        /// </summary>
        internal static Button ActionButton(string text,Action action) { var b=new Button { Text=text, AutoSize=true, Margin=new Padding(4)}; UiTheme.EstiloBoton(b); b.Padding=new Padding(14,6,14,6); b.MinimumSize=new System.Drawing.Size(System.Windows.Forms.TextRenderer.MeasureText(text,b.Font).Width+32,44); b.Click += (s,e)=>Run(action); return b; }
        /// <summary>
        /// Any exception becomes a warning box with its message; validation in the form methods
        /// relies on this by throwing InvalidOperationException.
        /// </summary>
        private static void Run(Action action) { try { action(); } catch(Exception ex) { MessageBox.Show(ex.Message,"Recetas",MessageBoxButtons.OK,MessageBoxIcon.Warning); } }
        /// <summary>
        /// `states` matches the combo items by index (0 = all, passed as ""); Math.Max maps an
        /// unset index of -1 to 0. Each row's Tag keeps the prescription Id for Seleccion. When no
        /// pet filter is set and exactly 1000 rows come back, the label asks to narrow the search.
        /// </summary>
        private void Cargar() { string[] states={"","borrador","emitida","anulada"}; var rows=app.Recetas.Listar(mascota?.Id,search.Text,states[Math.Max(0,state.SelectedIndex)]); grid.Rows.Clear(); foreach(var x in rows) { int i=grid.Rows.Add(x.Folio,x.FechaCreacion.ToString("dd/MM/yyyy HH:mm"),x.PacienteNombre,x.PropietarioNombre,x.Veterinario,x.EstadoNombre); grid.Rows[i].Tag=x.Id; } count.Text=rows.Count+" receta(s)"+(mascota==null && rows.Count==1000?" · afina la búsqueda":""); }
        /// <summary>
        /// A row without an int Tag counts as no selection.
        /// </summary>
        private int Seleccion() { if(grid.CurrentRow?.Tag is int id) return id; throw new InvalidOperationException("Selecciona una receta."); }
        private void Nueva() { using(var f=new RecetaEditForm(app,mascota:mascota,consultaId:consultaId)) f.ShowDialog(this); Cargar(); }
        /// <summary>
        /// The record may have been removed since the list was loaded, so a null result reports
        /// that instead of opening an empty editor.
        /// </summary>
        private void Abrir() { var r=app.Recetas.Obtener(Seleccion()); if(r==null) throw new InvalidOperationException("La receta ya no existe. Actualiza el listado."); using(var f=new RecetaEditForm(app,r)) f.ShowDialog(this); Cargar(); }
        private void Imprimir() { GuardarPdf(this,app,Seleccion()); }
        /// <summary>
        /// Cancelled prescriptions get a "-ANULADA" suffix in the suggested file name. The record
        /// is read again after the dialog closes, so the PDF uses data current at that moment, and
        /// the file is then opened through the shell.
        /// </summary>
        internal static void GuardarPdf(IWin32Window owner,AppServices app,int id) { var r=app.Recetas.ObtenerParaImprimir(id); using(var d=new SaveFileDialog { Filter="Documento PDF|*.pdf", FileName=r.Folio+(r.Estado=="anulada"?"-ANULADA":"")+".pdf", DefaultExt="pdf", AddExtension=true}) { if(d.ShowDialog(owner)==DialogResult.OK) { r=app.Recetas.ObtenerParaImprimir(id); PdfReporter.GenerarReceta(r,d.FileName); Process.Start(new ProcessStartInfo(d.FileName) { UseShellExecute=true }); } } }
    }
}
