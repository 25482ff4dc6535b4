/*
 * Shows the inventory that other branches have shared through the sync service, filtered by code
 * or name, in a fixed-column grid with a summary line. Cargar rebuilds the grid from scratch on
 * every keystroke in the search box and after any sync or settings change. "Sincronizar ahora"
 * runs the sync on a background thread. It then posts back to the UI thread to re-enable the
 * button, report any failure and call Cargar again.
 */
using System;using System.Collections.Generic;using System.Drawing;using System.Globalization;using System.Linq;using System.Windows.Forms;
using MiVeterinaria.Services;
namespace MiVeterinaria.UI.Forms{
public class InventarioSucursalesForm:Form{
 readonly AppServices _s;TextBox _busca;DataGridView _grid;Label _resumen;Button _btnSync;
 /// <summary>
 /// Replaced on every Cargar call, so it always holds the rows currently shown.
 /// </summary>
 List<MiVeterinaria.Core.Models.InventarioRemoto> _datos=new List<MiVeterinaria.Core.Models.InventarioRemoto>();
 public InventarioSucursalesForm(AppServices s){
  _s=s;Text="Inventario de otras sucursales";StartPosition=FormStartPosition.CenterParent;ClientSize=new Size(960,600);MinimumSize=new Size(820,500);
  BackColor=UiTheme.Fondo;Font=UiTheme.FuenteBase;
  var header=new Panel{Dock=DockStyle.Top,Height=56,BackColor=UiTheme.Header};
  header.Controls.Add(new Label{Text="  🏬  Inventario de otras sucursales",Dock=DockStyle.Fill,ForeColor=Color.White,Font=UiTheme.FuenteTitulo,TextAlign=ContentAlignment.MiddleLeft});
  var top=new Panel{Dock=DockStyle.Top,Height=54,BackColor=UiTheme.Panel,Padding=new Padding(12)};
  top.Controls.Add(new Label{Text="Buscar producto (código o nombre):",Left=12,Top=16,Width=230});
  // TextChanged fires for every character, so each keystroke runs a new remote search of up to 500
  // rows.
  _busca=new TextBox{Left=246,Top=12,Width=300};_busca.TextChanged+=(a,b)=>Cargar();top.Controls.Add(_busca);
  _resumen=new Label{Left=560,Top=16,Width=380,ForeColor=UiTheme.Texto,Font=new Font("Segoe UI",9.75f,FontStyle.Bold)};top.Controls.Add(_resumen);
  _grid=new DataGridView{Dock=DockStyle.Fill}; UiTheme.EstiloGrid(_grid);
  // Turning off grid-wide autosizing keeps the fixed widths from Col. Only Producto, created with
  // fill=true, stretches to take the extra width.
  _grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None;
  _grid.Columns.Add(Col("Sucursal","Sucursal",200));_grid.Columns.Add(Col("Codigo","Código",130));_grid.Columns.Add(Col("Producto","Producto",300,true));
  _grid.Columns.Add(Col("Existencia","Existencia",110));_grid.Columns.Add(Col("Precio","Precio",110));_grid.Columns.Add(Col("Actualizado","Actualizado",140));
  _grid.Columns["Existencia"].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;
  _grid.Columns["Precio"].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;
  var bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=58,Padding=new Padding(6)};
  _btnSync=Boton("Sincronizar ahora",UiTheme.Primario,SincronizarAhora);bar.Controls.Add(_btnSync);
  bar.Controls.Add(Boton("Configuración",UiTheme.Acento,AbrirConfig));bar.Controls.Add(Boton("Cerrar",UiTheme.TextoSuave,Close));
  var body=new Panel{Dock=DockStyle.Fill,Padding=new Padding(12),BackColor=UiTheme.Fondo};
  body.Controls.Add(_grid);body.Controls.Add(bar);
  Controls.Add(body);Controls.Add(top);Controls.Add(header);
  Cargar();
 }
 void Cargar(){
  // A null text box value becomes empty and the text is trimmed. An empty query is passed on as
  // is, with a limit of 500 results.
  _datos=_s.Sync.BuscarRemoto((_busca.Text??"").Trim(),500);
  _grid.Rows.Clear();string sim=_s.Config.MonedaSimbolo;
  // A branch with no name shows its id instead. Existencia uses "0.###", so 3 shows as "3" and
  // 12.5 as "12.5" (with the current culture's decimal mark). Price is the configured symbol
  // followed by N2, for example "$" and 1234.5 giving "$1,234.50".
  foreach(var r in _datos)_grid.Rows.Add(string.IsNullOrEmpty(r.SucursalNombre)?r.SucursalId:r.SucursalNombre,r.Codigo,r.Nombre,
    r.Existencia.ToString("0.###",CultureInfo.CurrentCulture),sim+r.Precio.ToString("N2",CultureInfo.CurrentCulture),r.ActualizadoTexto);
  int suc=_s.Sync.ContarSucursalesRemotas();
  // The grid is already filled when this runs. With no remote branches the summary shows a hint
  // and skips the result count.
  if(suc==0){_resumen.Text="Sin datos de otras sucursales todavía. Usa "+"\""+"Sincronizar ahora"+"\".";return;}
  _resumen.Text=_datos.Count.ToString()+" resultado(s) · "+suc.ToString()+" sucursal(es)";
 }
 void SincronizarAhora(){
  // Without server settings no thread is started. The user is told why and sent straight to the
  // settings dialog.
  if(!_s.Sync.EstaConfigurado){
   MessageBox.Show("Primero configura la dirección del servidor y el token en "+"\""+"Configuración\".","Mi Veterinaria",MessageBoxButtons.OK,MessageBoxIcon.Information);
   AbrirConfig();return;
  }
  // The button stays disabled until the background work posts back, so a second sync cannot start
  // while one is running.
  _btnSync.Enabled=false;_resumen.ForeColor=UiTheme.TextoSuave;_resumen.Text="⏳ Sincronizando…";
  // A background thread does not keep the process alive if the application exits during a long
  // sync.
  new System.Threading.Thread(()=>{
   var r=_s.Sync.SincronizarAhora();
   // BeginInvoke needs a window handle, hence the IsHandleCreated check. The empty catch discards
   // any exception from posting back. The sync call itself sits outside this try.
   try{if(IsHandleCreated)BeginInvoke((Action)(()=>{_btnSync.Enabled=true;_resumen.ForeColor=UiTheme.Texto;
     if(!r.Ok)MessageBox.Show(r.Mensaje,"Mi Veterinaria",MessageBoxButtons.OK,MessageBoxIcon.Warning);Cargar();}));}catch{}
  }){IsBackground=true}.Start();
 }
 /// <summary>
 /// The grid reloads after the dialog closes, whatever the user chose in it.
 /// </summary>
 void AbrirConfig(){using(var dlg=new SucursalSyncForm(_s))dlg.ShowDialog(this);Cargar();}
 static DataGridViewTextBoxColumn Col(string n,string h,int w,bool fill=false){var c=new DataGridViewTextBoxColumn{Name=n,HeaderText=h,Width=w,SortMode=DataGridViewColumnSortMode.NotSortable};if(fill)c.AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill;return c;}
 /// <summary>
 /// Every button is 160 wide, and a click simply runs the given action.
 /// </summary>
 static Button Boton(string t,Color c,Action a){var b=new Button{Text=t,Width=160,Height=42,Margin=new Padding(4)};UiTheme.EstiloBoton(b,c);b.Click+=(s,e)=>a();return b;}
}}
