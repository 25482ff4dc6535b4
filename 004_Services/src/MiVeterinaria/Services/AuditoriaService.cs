/*
 * Records an audit entry: the user, action, entity, entity id and detail are packed into one
 * Auditoria and passed straight to the repository.
 */
using System.Collections.Generic;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Services
{
    public class AuditoriaService
    {
        private readonly IAuditoriaRepository _repo;
        public AuditoriaService(IAuditoriaRepository repo) { _repo = repo; }

        /// <summary>
        /// A null usuarioId is stored as given.
        /// </summary>
        public void Registrar(int? usuarioId, string accion, string entidad, string entidadId, string detalle)
        {
            _repo.Registrar(new Auditoria { UsuarioId = usuarioId, Accion = accion, Entidad = entidad, EntidadId = entidadId, Detalle = detalle });
        }
    }
}
