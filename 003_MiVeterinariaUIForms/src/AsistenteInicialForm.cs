/*
 * Runs a three-step first-run wizard: administrator credentials, business details, then an
 * embedded AccountServicesForm for optional services. A single body panel is rebuilt by Mostrar on
 * every step change, and the step index paso selects its captions and content. The embedded form
 * calls back into EnsureLocal and FreshLocalPassword. EnsureLocal creates the local account at
 * most once and signs that administrator in. After that, the created flag locks navigation back,
 * and it decides the DialogResult reported when the wizard closes.
 */
using MiVeterinaria.UI.Controls;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Service=MiVeterinaria.Services;
namespace MiVeterinaria.UI.Forms{
 public sealed class AsistenteInicialForm:Form{
  readonly AppServices _s;
  readonly Func<Service.IAccountServicesFlow> flowFactory;
  /// <summary>
  /// Each input keeps one instance for the form's lifetime, so typed values survive moving between
  /// steps. The argument to Input is the MaxLength.
  /// </summary>
  readonly TextBox nombre=Input(120),usuario=Input(80),clave=Input(128),confirmar=Input(128),negocio=Input(150),direccion=Input(250),telefono=Input(30);
  readonly Panel body=new Panel{Dock=DockStyle.Fill,AutoScroll=true,BackColor=Color.White},footer=new Panel{Dock=DockStyle.Bottom,Height=72,BackColor=AccessStyle.Soft};
  readonly Label step=new Label{Dock=DockStyle.Top,Height=25,ForeColor=AccessStyle.Accent,Font=AccessStyle.Font(10,FontStyle.Bold)},title=new Label{Dock=DockStyle.Top,Height=43,ForeColor=AccessStyle.Ink,Font=AccessStyle.Font(22,FontStyle.Bold)},error=new Label{Dock=DockStyle.Bottom,AutoSize=true,ForeColor=Color.FromArgb(170,34,34),Padding=new Padding(24,6,24,6)};
  readonly Button next=AccessStyle.Action("Continuar"),back=AccessStyle.Action("Volver"),exit=AccessStyle.Action("Salir");
  readonly LinkLabel backToBusiness=new LinkLabel{Name="VolverInicial",Text="Volver al negocio",AutoSize=true,Anchor=AnchorStyles.Top|AnchorStyles.Right};
  AccountServicesForm account;int paso,createdUserId;
  bool created,finishing;
  readonly bool addBranch;
  string committedUser,committedPassword;
  public bool ConfigurarServiciosAlEntrar=>false;
  public bool ConfigurarInformesAlEntrar=>false;
  public bool ConfigurarNubeAlEntrar=>false;
  /// <summary>
  /// True only when the account was created here and the live session belongs to that same user id,
  /// so a session for another user does not count.
  /// </summary>
  public bool AutenticadoEnEstaInstalacion=>created&&createdUserId>0&&(_s.Session?.Autenticado==true)&&_s.Session.UsuarioActual.Id==createdUserId;
  public AsistenteInicialForm(AppServices services,Func<Service.IAccountServicesFlow> flowFactory=null,bool addBranch=false){
   this.addBranch=addBranch;
   _s=services??throw new ArgumentNullException(nameof(services));
   this.flowFactory=flowFactory??(()=>_s.CuentaCompartida);
   Text="Mi Veterinaria · Configuración inicial";Name="AsistenteInicial";Icon=UiTheme.AppIcon;Font=AccessStyle.Font(10,FontStyle.Regular);AutoScaleMode=AutoScaleMode.Dpi;
   ClientSize=new Size(850,650);MinimumSize=new Size(700,540);StartPosition=FormStartPosition.CenterScreen;BackColor=Color.White;
   clave.UseSystemPasswordChar=confirmar.UseSystemPasswordChar=true;
   nombre.Name="NombreAdministradorInicial";
   usuario.Name="UsuarioAdministradorInicial";
   clave.Name="PasswordAdministradorInicial";
   confirmar.Name="ConfirmarPasswordAdministradorInicial";
   negocio.Name="NombreNegocioInicial";
   direccion.Name="DireccionNegocioInicial";
   telefono.Name="TelefonoNegocioInicial";
   var header=new Panel{Dock=DockStyle.Top,Height=100,Padding=new Padding(24,17,24,8),BackColor=AccessStyle.Soft};
   var logo=IntegratedLogo.Create(155,58);logo.Dock=DockStyle.Right;
   var texts=new Panel{Dock=DockStyle.Fill};texts.Controls.Add(title);texts.Controls.Add(step);
   header.Controls.Add(texts);header.Controls.Add(logo);header.Controls.Add(backToBusiness);
   backToBusiness.Location=new Point(Width-180,76);
   // Keeps the link pinned to the right edge but never closer than 24 px to the left. For example,
   // header width 850 and link width 110 give x = 850 - 110 - 26 = 714.
   header.Resize+=(_,__)=>backToBusiness.Location=new Point(Math.Max(24,header.Width-backToBusiness.Width-26),76);
   backToBusiness.LinkClicked+=(_,__)=>Back();
   next.Name="ContinuarInicial";back.Name="VolverPasoInicial";exit.Name="SalirAsistenteInicial";
   next.Anchor=AnchorStyles.Top|AnchorStyles.Right;next.Width=200;back.Width=100;exit.Width=100;back.BackColor=exit.BackColor=Color.White;back.ForeColor=exit.ForeColor=AccessStyle.Ink;
   footer.Controls.Add(next);footer.Controls.Add(back);footer.Controls.Add(exit);
   footer.Resize+=(_,__)=>{next.Location=new Point(footer.Width-next.Width-24,13);back.Location=new Point(24,13);exit.Location=new Point(134,13);};
   next.Click+=(_,__)=>Continue();back.Click+=(_,__)=>Back();exit.Click+=(_,__)=>Close();
   Controls.Add(body);Controls.Add(error);Controls.Add(footer);Controls.Add(header);FormClosing+=GuardClosing;
   // The error label shows itself only while it has text, so clearing error.Text is enough to hide
   // it.
   error.Visible=false;error.TextChanged+=(_,__)=>error.Visible=!string.IsNullOrEmpty(error.Text);
   // A zero height means no height limit; capping only the width makes the auto-sized label wrap
   // long messages instead of widening past the form.
   Resize+=(_,__)=>error.MaximumSize=new Size(ClientSize.Width,0);
   Mostrar();UiTheme.AjustarAlMonitor(this);
  }
  void Mostrar(){
   error.Text="";
   // The shared text boxes are detached first, so the page disposal below does not dispose them
   // along with their old parent.
   foreach(var c in new Control[]{nombre,usuario,clave,confirmar,negocio,direccion,telefono}) c.Parent?.Controls.Remove(c);
   // The embedded account form is also removed before the loop, so it survives being hidden and
   // keeps its state for the next visit to step 3.
   if(account!=null) body.Controls.Remove(account);while(body.Controls.Count>0)body.Controls[0].Dispose();
   // paso must stay in 0..2, because it indexes these three-element arrays directly.
   step.Text=new[]{"1 de 3 · Administrador","2 de 3 · Negocio","3 de 3 · Servicios opcionales"}[paso];
   title.Text=new[]{"Tu acceso a esta computadora","Los datos de tu negocio","Todo en una sola cuenta"}[paso];
   footer.Visible=paso<2;back.Visible=paso>0;
   backToBusiness.Visible=paso==2&&!created;
   // Enter and Esc map to Continue and Exit only on the first two steps; on step 3 the embedded
   // form owns the keyboard.
   AcceptButton=paso<2?next:null;CancelButton=paso<2?exit:null;
   if(paso==2){
    if(account==null){
     // The embedded form is built once and then reused. A new branch gets an empty branch name
     // with the "new-branch" purpose; otherwise the branch is "Principal".
     account=new AccountServicesForm(_s,flowFactory,new Service.AccountServicesDefaults
     {Branch=addBranch?"":"Principal",
      BranchPurpose=addBranch?"new-branch":null,
      NeedsLocalPassword=true,
      Summary="Elige los servicios que quieres activar. El respaldo local automático queda disponible aunque los omitas."},
      EnsureLocal,FreshLocalPassword);
     account.TopLevel=false;account.FormBorderStyle=FormBorderStyle.None;account.Dock=DockStyle.Fill;
     // Leaving the busy state clears any message, such as the wait notice set by GuardClosing.
     account.BusyChanged+=busy=>{
      backToBusiness.Enabled=!busy&&!created;
      if(!busy)error.Text="";
     };
     account.Finished+=Finish;
    }
    body.Controls.Add(account);account.Show();return;
   }
   var page=AccessStyle.Stack();page.Padding=new Padding(30,24,30,12);body.Controls.Add(page);
   AccessStyle.Add(page,AccessStyle.Copy(paso==0
    ?"Este usuario y contraseña permiten trabajar sin internet. Guarda tus datos para volver a entrar."
    :"Escríbelos una sola vez. Podrás modificarlos desde Ajustes.",10,false));
   if(paso==0){
    Pair(page,"Tu nombre",nombre,"Usuario para entrar",usuario);
    Pair(page,"Contraseña local",clave,"Confirmar contraseña local",confirmar);
    AccessStyle.Add(page,AccessStyle.Copy("Mínimo 8 caracteres. Elige una contraseña que puedas guardar de forma segura.",10,false));
   }else{
    Field(page,"Nombre del negocio",negocio);
    Field(page,"Dirección (opcional)",direccion);
    Field(page,"Teléfono (opcional)",telefono);
    AccessStyle.Add(page,AccessStyle.Copy("En el siguiente paso podrás elegir informes, recuperación de acceso y respaldo en la nube, o empezar con el respaldo local.",10,false));
   }
  }
  /// <summary>
  /// paso advances only after validation succeeds; any exception message is shown and the step
  /// stays put.
  /// </summary>
  void Continue(){try{if(paso==0){ValidateAdministrator();paso=1;}else{ValidateLocalData();paso=2;}Mostrar();}catch(Exception x){error.Text=x.Message;}}
  /// <summary>
  /// Going back is refused once the account exists, while the embedded form is busy, and on the
  /// first step.
  /// </summary>
  void Back(){if(created||(account?.IsBusy??false)||paso==0)return;paso--;Mostrar();}
  void ValidateAdministrator(){if(string.IsNullOrWhiteSpace(nombre.Text)||string.IsNullOrWhiteSpace(usuario.Text))throw new ArgumentException("Completa tu nombre y usuario.");Service.AuthService.ValidarPasswordNueva(clave.Text);if(clave.Text!=confirmar.Text)throw new ArgumentException("Las contraseñas no coinciden.");}
  /// <summary>
  /// Repeats the administrator checks, because the step 1 fields can be submitted later from step 3
  /// through EnsureLocal.
  /// </summary>
  void ValidateLocalData(){ValidateAdministrator();if(string.IsNullOrWhiteSpace(negocio.Text))throw new ArgumentException("Escribe el nombre del negocio.");}
  /// <summary>
  /// Callback from the embedded form. The first call persists the account; every call reloads
  /// config and, if needed, signs in with the committed credentials.
  /// </summary>
  void EnsureLocal(Service.EmailServicesSetupDraft choices){
   if(!created){
    ValidateLocalData();
    new Service.FirstRunService(_s.Factory).Completar(nombre.Text,usuario.Text,clave.Text,negocio.Text,direccion.Text,telefono.Text,choices);
    // The committed credentials are captured here so later logins use what was saved, even if the
    // text boxes change afterwards. The user name is trimmed.
    created=true;committedUser=usuario.Text.Trim();committedPassword=clave.Text;backToBusiness.Visible=false;
   }
   _s.Config.Recargar();
   if(!AutenticadoEnEstaInstalacion){
    var user=_s.Auth.Login(committedUser,committedPassword);
    // The account is already saved and created stays true, so a failed or mismatched login cannot
    // lead to a second Completar call.
    if(user==null||(createdUserId>0&&createdUserId!=user.Id))throw new InvalidOperationException("La cuenta local ya se guardó. Revisa tu acceso para continuar.");
    // The session starts with the user's permissions, and the user's open cash register, if any,
    // is attached.
    createdUserId=user.Id;_s.Session.Iniciar(user,_s.Auth.ObtenerPermisos(user.Id));
    _s.Session.CajaActual=_s.Caja.ObtenerAbiertaDeUsuario(user.Id);
    _s.Auditoria.Registrar(user.Id,"login",null,null,"Inició sesión tras configurar su cuenta local "+user.NombreUsuario);
   }
  }
  string FreshLocalPassword(){
   // The password is handed out only while the created administrator is the signed-in user.
   if(!AutenticadoEnEstaInstalacion||string.IsNullOrEmpty(committedPassword))throw new InvalidOperationException("Inicia sesión con el administrador recién creado para continuar.");
   return committedPassword;
  }
  /// <summary>
  /// Ignored while the embedded form is busy. Closing before anything was created goes through
  /// GuardClosing, which reports Cancel.
  /// </summary>
  void Finish(AccountServicesFinish result){
   if(account?.IsBusy??false)return;
   if(result==AccountServicesFinish.Closed&&!created){Close();return;}
   // finishing stops GuardClosing from overwriting the result set here.
   finishing=true;DialogResult=created?DialogResult.OK:DialogResult.Cancel;Close();
  }
  /// <summary>
  /// Blocks every close path, including the title-bar close, while an operation is running.
  /// </summary>
  void GuardClosing(object sender,FormClosingEventArgs args){
   if(account?.IsBusy??false){
    args.Cancel=true;
    error.Text="Estamos terminando la operación. Espera unos segundos antes de cerrar.";
    return;
   }
   if(!finishing)DialogResult=created?DialogResult.OK:DialogResult.Cancel;
  }
  /// <summary>
  /// Clears the held password and both password boxes before the controls are released.
  /// </summary>
  protected override void Dispose(bool disposing){
   if(disposing){
    committedPassword=null;
    if(!clave.IsDisposed)clave.Text="";
    if(!confirmar.IsDisposed)confirmar.Text="";
    account?.Dispose();
    account=null;
   }
   base.Dispose(disposing);
  }
  static TextBox Input(int max)=>new TextBox{MaxLength=max,Dock=DockStyle.Top,Font=AccessStyle.Font(12,FontStyle.Regular),Margin=new Padding(0,0,0,18)};
  static void Field(TableLayoutPanel page,string label,TextBox input){AccessStyle.Add(page,AccessStyle.Copy(label,10,true));input.AccessibleName=label;AccessStyle.Add(page,input);}
  /// <summary>
  /// Places two labelled fields side by side in 50/50 columns with a fixed 20 px gutter between
  /// them.
  /// </summary>
  static void Pair(TableLayoutPanel page,string firstLabel,TextBox first,string secondLabel,TextBox second){
   var row=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=3,Margin=Padding.Empty};row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,20));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
   var a=AccessStyle.Stack();a.Padding=Padding.Empty;var b=AccessStyle.Stack();b.Padding=Padding.Empty;Field(a,firstLabel,first);Field(b,secondLabel,second);
   row.Controls.Add(a,0,0);row.Controls.Add(b,2,0);AccessStyle.Add(page,row);
  }
 }
}
