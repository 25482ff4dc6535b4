/*
 * Records vaccinations and dewormings for each pet and derives reminders from their pending next
 * doses. Registrar validates and trims the record, and any unrecognized Tipo is stored as
 * "vacuna". Recordatorios and ConteoAlertas apply the same window to the repository's pending
 * list. The window has no lower bound, so overdue doses are always included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Services
{
    public class VacunaService
    {
        private readonly IVacunaRepository _repo;
        public VacunaService(IVacunaRepository repo) { _repo = repo; }

        public List<Vacuna> ListarPorMascota(int mascotaId) =>
            _repo.ListarPorMascota(mascotaId);

        public int Registrar(Vacuna x)
        {
            if (x == null) throw new ArgumentNullException("x");
            if (x.MascotaId <= 0) throw new ArgumentException("Seleccione la mascota.");
            x.Nombre = (x.Nombre ?? "").Trim();
            if (x.Nombre.Length == 0)
                throw new ArgumentException("Escriba el nombre de la vacuna o desparasitante.");
            // Anything other than the two known types, including null, becomes "vacuna".
            if (x.Tipo != "vacuna" && x.Tipo != "desparasitacion") x.Tipo = "vacuna";
            // Only the calendar dates are compared, so a next dose on the same day as the
            // application is accepted.
            if (x.ProximaDosis.HasValue && x.ProximaDosis.Value.Date < x.FechaAplicacion.Date)
                throw new ArgumentException(
                    "La próxima dosis no puede ser anterior a la fecha de aplicación.");
            x.Veterinario = (x.Veterinario ?? "").Trim();
            x.Lote = (x.Lote ?? "").Trim();
            x.Nota = (x.Nota ?? "").Trim();
            return _repo.Crear(x);
        }

        public void Eliminar(int id) => _repo.Eliminar(id);

        /// <summary>
        /// Próximas dosis / desparasitaciones pendientes en los próximos
        /// <paramref name="dias"/> días (incluye las vencidas).
        /// </summary>
        public List<Vacuna> Recordatorios(int dias = 30)
        {
            // The limit is today plus dias. With 30, a dose due in 30 days is included and one due
            // in 31 is not. Results are sorted oldest first, so the most overdue dose comes first.
            var limite = DateTime.Today.AddDays(dias);
            return _repo.ListarPendientes()
                .Where(v => v.ProximaDosis.HasValue && v.ProximaDosis.Value.Date <= limite)
                .OrderBy(v => v.ProximaDosis.Value)
                .ToList();
        }

        /// <summary>Cantidad que alimenta el badge de la campanita del topbar.</summary>
        public int ConteoAlertas(int dias = 15)
        {
            // Uses the same filter as Recordatorios with a 15-day default, but returns only the
            // count.
            var limite = DateTime.Today.AddDays(dias);
            return _repo.ListarPendientes()
                .Count(v => v.ProximaDosis.HasValue && v.ProximaDosis.Value.Date <= limite);
        }
    }
}
