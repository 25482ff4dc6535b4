using System.Collections.Generic;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// Who is signed in on this computer, the permissions taken at login and the register they
    /// hold open. Revision changes at every login and logout, so work started under one session
    /// can tell that the session changed.
    /// </summary>
    public class AppSession
    {
        private HashSet<string> _permisos = new HashSet<string>();

        public Usuario UsuarioActual { get; private set; }
        public CajaSesion CajaActual { get; set; }
        public int Revision { get; private set; }
        public bool Autenticado => UsuarioActual != null;

        public void Iniciar(Usuario usuario, IEnumerable<string> permisos)
        {
            UsuarioActual = usuario;
            _permisos = new HashSet<string>(permisos ?? new string[0]);
            CajaActual = null;
            Revision++;
        }

        public void Cerrar()
        {
            UsuarioActual = null;
            CajaActual = null;
            _permisos = new HashSet<string>();
            Revision++;
        }

        public bool TienePermiso(string permiso) => Autenticado && _permisos.Contains(permiso);
    }
}
