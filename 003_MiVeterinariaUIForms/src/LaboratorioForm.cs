/*
 * Lists lab studies, either for one pet or for all when none is given, filtered by free text and
 * by a status picked from the combo box. RefreshStudies rebinds the grid and runs when the form
 * opens, when Buscar or Enter is pressed, and when the status changes. Opening or creating a study
 * shows EstudioLaboratorioForm, and the list reloads only if that dialog returns OK. Printing
 * writes the selected study as a PDF and opens it. Toolbar and bottom buttons run through a
 * wrapper that turns any exception into a warning box.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Reports;

namespace MiVeterinaria.UI.Forms;

public sealed class LaboratorioForm:Form
{
    readonly AppServices app;
    /// <summary>
    /// When null, the list covers every pet; when set, it is also passed to the editor for new
    /// studies.
    /// </summary>
    readonly Mascota? mascota;
    /// <summary>
    /// Not used here except to pass on to EstudioLaboratorioForm.
    /// </summary>
    readonly int? consultaId;
    /// <summary>
    /// Columns are not generated automatically, so only the columns added by AddColumn appear.
    /// </summary>
    readonly DataGridView grid=new(){Dock=DockStyle.Fill,AutoGenerateColumns=false};
    readonly TextBox search=new(){Width=280};
    readonly ComboBox state=new(){Width=145,DropDownStyle=ComboBoxStyle.DropDownList};
    readonly Label count=new(){AutoSize=true,Padding=new Padding(6)};

    public LaboratorioForm(AppServices app,Mascota? mascota=null,int? consultaId=null)
    {
        this.app=app;
        this.mascota=mascota;
        this.consultaId=consultaId;
        Text="Laboratorio"+(mascota==null?"":" · "+mascota.Nombre);
        ClientSize=new Size(1060,650);
        MinimumSize=new Size(820,540);
        StartPosition=FormStartPosition.CenterParent;
        Font=UiTheme.FuenteBase;BackColor=UiTheme.Fondo;
        AutoScaleMode=AutoScaleMode.Dpi;
        var toolbar=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(14),WrapContents=true,BackColor=System.Drawing.Color.White};
        toolbar.Controls.Add(new Label{Text=mascota==null?"Estudios de laboratorio":"Laboratorio de "+mascota.Nombre,AutoSize=true,Font=new System.Drawing.Font("Segoe UI",16,System.Drawing.FontStyle.Bold),Margin=new Padding(0,0,20,8)});
        toolbar.Controls.Add(new Label{Text="Buscar",AutoSize=true,Padding=new Padding(0,5,0,0)});toolbar.Controls.Add(search);
        // These entries line up by index with the statuses array in RefreshStudies. Setting index
        // 0 here happens before the change handler is attached, so it does not trigger an extra
        // refresh.
        state.Items.AddRange(new object[]{"Todos","Pendiente","En proceso","Completado","Cancelado"});state.SelectedIndex=0;toolbar.Controls.Add(state);
        toolbar.Controls.Add(ActionButton("Buscar",RefreshStudies));toolbar.Controls.Add(count);
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,Padding=new Padding(12),WrapContents=true};
        // Only "Nuevo estudio" depends on the laboratorio.gestionar permission; the other buttons
        // are always enabled.
        var newButton=ActionButton("Nuevo estudio",()=>Edit(null));newButton.Enabled=app.Session.TienePermiso("laboratorio.gestionar");buttons.Controls.Add(newButton);
        buttons.Controls.Add(ActionButton("Abrir estudio",()=>Edit(Selected())));buttons.Controls.Add(ActionButton("Imprimir informe",Print));
        buttons.Controls.Add(ActionButton("Cerrar",Close));
        UiTheme.EstiloGrid(grid);grid.ReadOnly=true;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;
        grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
        AddColumn("Folio","Folio",90);AddColumn("FechaSolicitud","Solicitud",125);AddColumn("MascotaNombre","Paciente",120);
        AddColumn("Nombre","Estudio",200);AddColumn("EstadoNombre","Estado",105);AddColumn("Veterinario","Veterinario",130);AddColumn("Revision","Revisión",90);
        // A RowIndex of -1 means the header was clicked, so such double-clicks are ignored.
        grid.CellDoubleClick+=(_,e)=>{if(e.RowIndex>=0)Edit(Selected());};
        // Suppressing the key press keeps Enter from reaching the text box after it starts the
        // search.
        search.KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;RefreshStudies();}};
        state.SelectedIndexChanged+=(_,_)=>RefreshStudies();
        Controls.Add(grid);Controls.Add(buttons);Controls.Add(toolbar);
        RefreshStudies();
    }

    Button ActionButton(string text,Action action)
    {
        // The minimum width is the measured text plus 32, which keeps the 14-pixel side padding
        // from clipping longer labels.
        var button=new Button{Text=text,AutoSize=true,Height=38,Margin=new Padding(4)};UiTheme.EstiloBoton(button);button.Padding=new Padding(14,6,14,6);button.MinimumSize=new System.Drawing.Size(TextRenderer.MeasureText(text,button.Font).Width+32,44);
        // This is how Selected's "Selecciona un estudio." reaches the user as a warning instead of
        // an unhandled exception.
        button.Click+=(_,_)=>{try{action();}catch(Exception ex){MessageBox.Show(this,ex.Message,"Laboratorio",MessageBoxButtons.OK,MessageBoxIcon.Warning);}};return button;
    }
    void AddColumn(string property,string label,int minimum)
    {
        // FillWeight equals the minimum width, so extra space is shared in proportion. Estudio
        // (200) grows about 2.2 times as much as Folio (90).
        var column=new DataGridViewTextBoxColumn{DataPropertyName=property,HeaderText=label,MinimumWidth=minimum,FillWeight=minimum};
        if(property=="FechaSolicitud")column.DefaultCellStyle.Format="dd/MM/yyyy HH:mm";grid.Columns.Add(column);
    }
    void RefreshStudies()
    {
        string[] statuses={"","pendiente","en_proceso","completado","cancelado"};
        var data=app.Laboratorio.Listar(mascota?.Id,search.Text,statuses[Math.Max(0,state.SelectedIndex)]);
        // The "filtra para ver más" hint appears only when exactly 1000 studies come back.
        grid.DataSource=data;count.Text=data.Count+" estudio(s)"+(data.Count==1000?" · filtra para ver más":"");
    }
    EstudioLaboratorio Selected()
    {
        // Throws when there is no current row or the row is not bound to a study.
        if(grid.CurrentRow?.DataBoundItem is not EstudioLaboratorio selected)throw new InvalidOperationException("Selecciona un estudio.");return selected;
    }
    void Edit(EstudioLaboratorio? selected)
    {
        // For an existing study, a fresh copy is loaded by Id rather than editing the bound grid
        // row. A null selection opens the editor empty, for a new study.
        using var form=new EstudioLaboratorioForm(app,selected==null?null:app.Laboratorio.Obtener(selected.Id),mascota,consultaId);
        if(form.ShowDialog(this)==DialogResult.OK)RefreshStudies();
    }
    void Print()
    {
        // The full study is reloaded by Id. Its Folio gives the default file name, such as a folio
        // of "L-12" giving "L-12.pdf".
        var study=app.Laboratorio.Obtener(Selected().Id);
        using var dialog=new SaveFileDialog{Filter="Documento PDF (*.pdf)|*.pdf",FileName=study.Folio+".pdf",OverwritePrompt=true};
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        PdfReporter.GenerarLaboratorio(app.Config.NegocioNombre,study,dialog.FileName);
        // UseShellExecute opens the saved PDF in the program associated with .pdf files.
        Process.Start(new ProcessStartInfo(dialog.FileName){UseShellExecute=true});
    }
}
