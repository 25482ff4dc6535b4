/*
 * Tests the startup screens inside AppDePrueba.EnSta. Before first run completes, setup is
 * pending; completing it creates the owner and clears the pending flag. LoginForm then signs her
 * in, the sign-in is audited once, and the main consultations window can be shown and closed. A
 * wrong password leaves the session unauthenticated. Escribir sets a control's text by name.
 */
using System.Linq;
using System.Windows.Forms;
using Dapper;
using MiVeterinaria.Services;
using MiVeterinaria.UI.Forms;
using Xunit;

namespace MiVeterinaria.Tests.Pantallas
{
    public class ArranqueTests
    {
        /// <summary>
        /// Find searches child controls recursively, and Single throws if the name is missing or
        /// appears twice.
        /// </summary>
        private static void Escribir(Form f, string nombre, string texto) => f.Controls.Find(nombre, true).Single().Text = texto;

        // The start's path: an empty database asks for the first-run setup; once the owner exists
        // the sign-in screen opens the session, and the main window opens for her.
        [Fact]
        public void ElPrimerArranqueCreaALaDuenaYLuegoElLoginAbreLaVentanaPrincipal()
        {
            AppDePrueba.EnSta(() =>
            {
                using (var db = new BaseDePrueba())
                {
                    var s = AppDePrueba.Crear(db);
                    Assert.True(new FirstRunService(s.Factory).Pendiente);
                    new FirstRunService(s.Factory).Completar("Dueña", "duena", "Clave-1234", "Veterinaria", "Calle 1", "555", "1234");
                    Assert.False(new FirstRunService(s.Factory).Pendiente);

                    using (var login = new LoginForm(s))
                    {
                        Escribir(login, "UsuarioLogin", "duena");
                        Escribir(login, "PasswordLogin", "Clave-1234");
                        // Entrar returns true when the credentials are accepted.
                        Assert.True(login.Entrar());
                    }
                    Assert.True(s.Session.Autenticado);
                    // The owner created by first run holds the configuracion.editar permission.
                    Assert.True(s.Session.TienePermiso("configuracion.editar"));
                    using (var cn = db.Factory.CreateOpenConnection())
                        Assert.Equal(1, cn.ExecuteScalar<int>("SELECT COUNT(*) FROM auditoria WHERE accion='login'"));

                    using (var principal = new ConsultasForm(s))
                    {
                        principal.Show();
                        // DoEvents processes pending window messages after Show, so the form's
                        // load work runs before it is closed.
                        Application.DoEvents();
                        principal.Close();
                    }
                }
            });
        }

        [Fact]
        public void UnaContrasenaEquivocadaNoAbreSesion()
        {
            AppDePrueba.EnSta(() =>
            {
                using (var db = new BaseDePrueba())
                {
                    var s = AppDePrueba.Crear(db);
                    new FirstRunService(s.Factory).Completar("Dueña", "duena", "Clave-1234", "Veterinaria", "Calle 1", "555", "1234");
                    using (var login = new LoginForm(s))
                    {
                        Escribir(login, "UsuarioLogin", "duena");
                        Escribir(login, "PasswordLogin", "otra-clave");
                        Assert.False(login.Entrar());
                        // On failure the login dialog does not report OK.
                        Assert.NotEqual(DialogResult.OK, login.DialogResult);
                    }
                    Assert.False(s.Session.Autenticado);
                }
            });
        }
    }
}
