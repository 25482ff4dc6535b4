using System.Collections.Generic;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;

namespace MiVeterinaria.Services
{
    /// <summary>Suspended tickets waiting to be recovered at the register.</summary>
    public class PendienteService
    {
        private readonly PendienteRepository _repo;
        public PendienteService(PendienteRepository repo) { _repo = repo; }

        public List<Pendiente> Listar() => _repo.Listar();
        public Pendiente ObtenerPorId(int id) => _repo.ObtenerPorId(id);
        public void Eliminar(int id) => _repo.Eliminar(id);
        /// <summary>Suspends a ticket: stores the header and its lines and returns the new id.</summary>
        public int Guardar(Pendiente p) => _repo.Guardar(p);
    }
}
