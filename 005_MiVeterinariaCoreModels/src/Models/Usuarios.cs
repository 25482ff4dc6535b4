using System;

namespace MiVeterinaria.Core.Models
{
    public class Usuario
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        // Columna "usuario" (se lee con el alias NombreUsuario).
        public string NombreUsuario { get; set; }
        public string PasswordHash { get; set; }
        public string Salt { get; set; }
        public string PinHash { get; set; }
        public int RolId { get; set; }
        public string RolNombre { get; set; }
        /// <summary>
        /// Unlike the other models this flag has no default, so a new Usuario starts inactive until
        /// it is set.
        /// </summary>
        public bool Activo { get; set; }
        public DateTime FechaCreacion { get; set; }
        public int IntentosFallidos { get; set; }
        public DateTime? BloqueadoHasta { get; set; }
        /// <summary>
        /// A null or empty hash means the user has no PIN.
        /// </summary>
        public bool TienePin => !string.IsNullOrEmpty(PinHash);
    }

    public class Rol
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
    }

    public class Permiso
    {
        public int Id { get; set; }
        public string Clave { get; set; }
        public string Descripcion { get; set; }
    }

    public class Auditoria
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable so that an entry can be recorded without a user.
        /// </summary>
        public int? UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public string Accion { get; set; }
        public string Entidad { get; set; }
        public string EntidadId { get; set; }
        public string Detalle { get; set; }
        public DateTime Fecha { get; set; }
    }
}
