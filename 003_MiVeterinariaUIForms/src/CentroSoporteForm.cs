/*
 * Builds a scrollable help page, usable without a signed-in user, with cards that open a support
 * chat, the user manual or a remote-assistance program. Each card's button runs its action through
 * Try, so a failure to launch shows a message with the support address instead of throwing.
 * Launching goes through Open, which hands a path or web address to the operating system shell.
 * The page also shows, and can copy, a line with the app version and session mode.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MiVeterinaria.UI.Controls;

namespace MiVeterinaria.UI.Forms;

public sealed class CentroSoporteForm : Form
{
    private const string Portal = "https://soporte.proveedor.example/ayuda/";
    private readonly AppServices _app; private readonly string _version;
    public CentroSoporteForm(AppServices app)
    {
        _app=app;
        var v=FileVersionInfo.GetVersionInfo(Application.ExecutablePath); _version=v.FileMajorPart+"."+v.FileMinorPart+"."+v.FileBuildPart;
        Text="Mi Veterinaria — Necesito ayuda"; Icon=UiTheme.AppIcon; StartPosition=FormStartPosition.CenterParent; AutoScaleMode=AutoScaleMode.Dpi;
        ClientSize=new Size(740,690); MinimumSize=new Size(560,480); BackColor=AccessStyle.Soft; Font=AccessStyle.Font(10);
        var scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=true};
        var page=AccessStyle.Stack(); page.BackColor=AccessStyle.Soft;
        AccessStyle.Add(page,AccessStyle.Copy("Estamos para ayudarte",23,true));
        AccessStyle.Add(page,AccessStyle.Copy("Cuéntanos qué necesitas. Puedes pedir ayuda sin iniciar sesión.",10,false));
        // The product and the escaped version are appended as query parameters so the chat page
        // receives them.
        AccessStyle.Add(page,Card("Hablemos","Resuelve tus dudas con nuestro equipo en el chat del navegador.","Abrir chat de soporte",()=>Open(Portal+"?producto=mi-veterinaria-pos&version="+Uri.EscapeDataString(_version)),true));
        AccessStyle.Add(page,Card("Guía de tu sistema","Consulta cómo operar, configurar tu negocio y hacer respaldos.","Abrir manual",Manual));
        // The caption is chosen once when the form is built; Remote checks for the program again
        // at click time.
        AccessStyle.Add(page,Card("Asistencia remota","Comparte tu ID de RustDesk con soporte. Tú aceptas la conexión y puedes desconectarla al terminar.",RustDeskPath()==null?"Preparar asistencia":"Abrir RustDesk",Remote));
        string info="Mi Veterinaria "+_version+" · "+Mode(); AccessStyle.Add(page,AccessStyle.Copy(info,9));
        var copy=new LinkLabel{Text="Copiar información del equipo",AutoSize=true,LinkColor=AccessStyle.Accent,Margin=new Padding(0,0,0,12)};
        // The copy goes through Try, so a clipboard failure shows the help message instead of
        // throwing.
        copy.Click+=(_,_)=>Try(()=>{Clipboard.SetText(info);copy.Text="Información copiada";}); AccessStyle.Add(page,copy);
        scroll.Controls.Add(page);
        var back=new Button{Text="Volver",Dock=DockStyle.Bottom,Height=42,DialogResult=DialogResult.Cancel}; back.Click+=(_,_)=>Close();
        // The scroll panel is added before the bottom button so it fills the remaining space.
        // Setting CancelButton lets Escape close the dialog.
        Controls.Add(scroll); Controls.Add(back); CancelButton=back;
    }
    private Control Card(string title,string description,string action,Action clicked,bool primary=false)
    {var card=AccessStyle.Stack(); card.Padding=new Padding(20); card.Margin=new Padding(0,0,0,14);
        AccessStyle.Add(card,AccessStyle.Copy(title,15,true)); AccessStyle.Add(card,AccessStyle.Copy(description,10));
        // Only the primary card keeps the default action style; the others are restyled with a
        // soft background and accent-coloured text.
        var b=AccessStyle.Action(action); if(!primary){UiTheme.EstiloBoton(b,AccessStyle.Soft);b.ForeColor=AccessStyle.Accent;}
        b.Click+=(_,_)=>Try(clicked); AccessStyle.Add(card,b); return card;
    }
    /// <summary>
    /// Null-conditional access gives the no-session text when the app, the session or the current
    /// user is missing.
    /// </summary>
    private string Mode(){ return _app?.Session?.UsuarioActual!=null ? "Equipo local · Windows" : "Sin sesión · Windows"; }
    /// <summary>
    /// Prefers the PDF next to the executable and falls back to the online manuals page when that
    /// file is absent.
    /// </summary>
    private void Manual(){ var local=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Manual-de-Usuario-MiVeterinaria.pdf"); Open(File.Exists(local)?local:"https://proveedor.example/#manuales"); }
    /// <summary>
    /// Looks in Program Files, then in the 32-bit Program Files folder, and returns the first
    /// executable found, or null if neither has it.
    /// </summary>
    private static string? RustDeskPath(){foreach(var root in new[]{Environment.SpecialFolder.ProgramFiles,Environment.SpecialFolder.ProgramFilesX86}){var p=Path.Combine(Environment.GetFolderPath(root),"RustDesk","rustdesk.exe");if(File.Exists(p))return p;}return null;}
    private void Remote()=>Open(RustDeskPath() ?? "https://soporte.proveedor.example/ayuda/#asistencia");
    /// <summary>
    /// UseShellExecute makes the shell open web addresses in the browser and files with their
    /// associated program; without it, a web address cannot be started as a process.
    /// </summary>
    private static void Open(string destination)=>Process.Start(new ProcessStartInfo(destination){UseShellExecute=true});
    private void Try(Action action){try{action();}catch(Exception ex){MessageBox.Show(this,"No pudimos abrir esta opción. Puedes entrar a https://soporte.proveedor.example/ayuda/\r\n\r\n"+ex.Message,"Centro de soporte",MessageBoxButtons.OK,MessageBoxIcon.Information);}}
}
