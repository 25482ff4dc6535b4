/*
 * A start-up dialog that offers three ways to set up the machine as cards in a 2×2 grid, with an
 * explanatory note in the fourth cell. A card's button may set one result flag and then closes the
 * form through Finish with DialogResult.OK. The "new business" card sets no flag, so a caller sees
 * OK with every flag false for that choice. "Salir" closes without setting a result, so the caller
 * gets Cancel instead.
 */
using System; using System.Drawing; using System.Windows.Forms; using MiVeterinaria.UI.Controls;
namespace MiVeterinaria.UI.Forms {
 /// <summary>
 /// The "other branch" card sets AddBranch and the "change computer" card sets Recover. The "new
 /// business" card sets neither, so the caller must test the flags only after ShowDialog returns
 /// OK.
 /// </summary>
 public sealed class InstallationChoiceForm : Form { public bool Recover { get; private set; } public bool Connect { get; private set; } public bool AddBranch { get; private set; }
 public InstallationChoiceForm() { Name = "ElegirUsoEquipo"; Text = "Bienvenido a Mi Veterinaria"; Icon = UiTheme.AppIcon; Font = AccessStyle.Font(10,FontStyle.Regular); BackColor = AccessStyle.Soft; ClientSize = new Size(760,560); MinimumSize = new Size(620,460); StartPosition=FormStartPosition.CenterScreen; AutoScaleMode=AutoScaleMode.Dpi;
 var header=new Panel{Dock=DockStyle.Top,Height=112,Padding=new Padding(24,16,24,10),BackColor=Color.White}; var logo=IntegratedLogo.Create(160,60); logo.Dock=DockStyle.Right; header.Controls.Add(logo);
 var title=new Panel{Dock=DockStyle.Fill};
 title.Controls.Add(new Label{Text="Configura este equipo",Dock=DockStyle.Top,Height=36,Font=AccessStyle.Font(19,FontStyle.Bold),ForeColor=AccessStyle.Ink});
 title.Controls.Add(new Label{Text="Elige cómo vas a utilizarlo. Te guiaremos paso a paso.",Dock=DockStyle.Bottom,Height=36,ForeColor=AccessStyle.Muted});
 header.Controls.Add(title);
 var footer=new Panel{Dock=DockStyle.Bottom,Height=56,Padding=new Padding(22,8,22,8),BackColor=Color.White};
 // Closing a modal form without a DialogResult makes ShowDialog return Cancel. Making this button
 // the CancelButton lets Escape take the same path.
 var salir=AccessStyle.Action("Salir"); salir.Name="SalirEleccionInicial"; salir.Dock=DockStyle.Right; salir.Width=100; salir.Click+=(_,_)=>Close(); footer.Controls.Add(salir); CancelButton=salir;
 footer.Controls.Add(new Label{Text="Tus negocios y sucursales conservan sus datos separados.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,ForeColor=AccessStyle.Muted});
 // Two equal 50% columns and rows give four equal cells. Three cells hold cards, at (0,0), (1,0)
 // and (0,1), and (1,1) holds the plain label added below.
 var grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,Padding=new Padding(16)}; grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); grid.RowStyles.Add(new RowStyle(SizeType.Percent,50)); grid.RowStyles.Add(new RowStyle(SizeType.Percent,50));
 Card(grid,0,0,"Un negocio nuevo","Empezar con una base nueva. Los servicios en línea son opcionales.","Configurar negocio","ConfigurarNegocioInicial",()=>Finish());
 Card(grid,1,0,"Otra sucursal de mi negocio","Iniciar con datos propios y elegir tu negocio con la misma cuenta.","Agregar sucursal","AgregarSucursalInicial",()=>{AddBranch=true;Finish();});
 Card(grid,0,1,"Cambiar de computadora","Elegir y recuperar un respaldo de la sucursal que ya utilizabas.","Recuperar información","RecuperarSucursalInicial",()=>{Recover=true;Finish();});
 grid.Controls.Add(new Label{Text="¿Ya tienes una instalación?\nActualízala sobre su carpeta actual para conservar ventas, inventario, usuarios y licencia.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(16),ForeColor=AccessStyle.Muted},1,1);
 // Docked controls added later are laid out first. Adding header and footer after the fill grid
 // lets them claim the top and bottom edges before the grid takes the space left between them.
 Controls.Add(grid); Controls.Add(footer); Controls.Add(header); UiTheme.AjustarAlMonitor(this); }
 /// <summary>
 /// Setting DialogResult on a modal form already ends ShowDialog, and Close then shuts the form.
 /// </summary>
 void Finish(){DialogResult=DialogResult.OK;Close();}
 void Card(TableLayoutPanel parent,int column,int row,string title,string description,string action,string name,Action handler) {
 // The children are added in reverse docking order: description, then button, then title. As a
 // result the title takes the top, the button the bottom, and the description fills the space
 // between. The description text also serves as the button's AccessibleDescription.
 var panel=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(14),Margin=new Padding(6),BorderStyle=BorderStyle.FixedSingle}; var button=AccessStyle.Action(action); button.Name=name; button.AccessibleDescription=description; button.Dock=DockStyle.Bottom; button.Height=40; button.Click+=(_,_)=>handler(); var t=new Label{Text=title,Dock=DockStyle.Top,Height=32,Font=AccessStyle.Font(12,FontStyle.Bold),ForeColor=AccessStyle.Ink}; var d=new Label{Text=description,Dock=DockStyle.Fill,Padding=new Padding(0,6,0,6),ForeColor=AccessStyle.Muted}; panel.Controls.Add(d); panel.Controls.Add(button); panel.Controls.Add(t); parent.Controls.Add(panel,column,row); }
 void ChooseConnect() { Connect=true; Finish(); }
 }
}
