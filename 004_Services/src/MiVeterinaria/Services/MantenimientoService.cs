using MiVeterinaria.Core.Interfaces;

namespace MiVeterinaria.Services
{
    public class MantenimientoService
    {
        private readonly IMantenimientoRepository _repo;
        public MantenimientoService(IMantenimientoRepository repo) { _repo = repo; }

        /// <summary>
        /// Deletes all operational data and catalogues (users and configuration stay) and resets
        /// the folio counter to 1. It cannot be undone.
        /// </summary>
        public void RestablecerAlPuntoInicial() => _repo.RestablecerAlPuntoInicial();
    }
}
