using System;
using System.Collections.Generic;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Services
{
    // Agenda de citas de la veterinaria. No toca caja ni inventario: una cita
    // no es un cobro; cuando se atiende, eso ocurre en un servicio aparte
    // (consultas hospitalarias), enlazando con la misma mascota.
    public class CitaService
    {
        private readonly ICitaRepository _repo;
        public CitaService(ICitaRepository repo) { _repo = repo; }

        public int Crear(Cita x)
        {
            // Validation runs before trimming, so a whitespace-only Motivo counts as empty unless
            // a pet is set.
            Validar(x); Normalizar(x);
            // A state supplied by the caller is kept. Only an empty one defaults to agendada.
            if (string.IsNullOrEmpty(x.Estado)) x.Estado = "agendada";
            return _repo.Crear(x);
        }

        public void Actualizar(Cita x)
        {
            Validar(x); Normalizar(x);
            _repo.Actualizar(x);
        }

        public void CambiarEstado(int id, string estado) => _repo.CambiarEstado(id, estado);

        public void Eliminar(int id) => _repo.Eliminar(id);

        /// <summary>
        /// The bounds are midnight of the day and midnight of the next day, whatever time dia
        /// carries.
        /// </summary>
        public List<Cita> ListarDia(DateTime dia) =>
            _repo.ListarRango(dia.Date, dia.Date.AddDays(1));

        /// <summary>
        /// Times are dropped from both arguments, and the end moves to the following midnight so
        /// the whole last day is covered.
        /// </summary>
        public List<Cita> ListarRango(DateTime desde, DateTime hasta) =>
            _repo.ListarRango(desde.Date, hasta.Date.AddDays(1));

        public List<Cita> ListarPorMascota(int mascotaId) =>
            _repo.ListarPorMascota(mascotaId);

        public List<Cita> Buscar(string termino) => _repo.Buscar(termino);

        /// <summary>
        /// Citas en los próximos <paramref name="dias"/> días que aún están
        /// agendadas (sin atender). Alimenta el badge de la campanita del topbar.
        /// </summary>
        public List<Cita> Proximas(int dias = 2)
        {
            // Starts at the current moment, so today's appointments that have already passed are
            // left out. With dias = 2, the range runs to midnight three days from today: the rest
            // of today plus two full days.
            var desde = DateTime.Now;
            var hasta = DateTime.Today.AddDays(dias + 1);
            return _repo.ListarRango(desde, hasta).FindAll(c => c.Estado == "agendada");
        }

        /// <summary>
        /// Días del intervalo que tienen al menos una cita (ignorando las
        /// canceladas). Lo usa el calendario del modal de búsqueda de clientes
        /// para pintar un indicador en esas fechas sin disparar una consulta
        /// por cada día a la vista.
        /// </summary>
        public HashSet<DateTime> DiasConCitas(DateTime desde, DateTime hasta)
        {
            // A set keeps one entry per calendar day, however many appointments that day has.
            var dias = new HashSet<DateTime>();
            var citas = _repo.ListarRango(desde.Date, hasta.Date.AddDays(1));
            foreach (var c in citas)
                if (c.Estado != "cancelada")
                    dias.Add(c.Fecha.Date);
            return dias;
        }

        /// <summary>Citas de hoy y de <paramref name="dias"/> días próximos sin atender.</summary>
        public int ConteoProximas(int dias = 1)
        {
            // Starts at midnight today rather than now. With dias = 1 the range runs from midnight
            // today to midnight tomorrow.
            var desde = DateTime.Today;
            var hasta = desde.AddDays(dias);
            int n = 0;
            foreach (var c in _repo.ListarRango(desde, hasta))
                if (c.Estado == "agendada") n++;
            return n;
        }

        private static void Normalizar(Cita x)
        {
            x.Motivo = (x.Motivo ?? "").Trim();
            x.Veterinario = (x.Veterinario ?? "").Trim();
            x.Nota = (x.Nota ?? "").Trim();
        }

        private static void Validar(Cita x)
        {
            if (x == null) throw new ArgumentNullException("x");
            // Una cita necesita como mínimo un motivo; la mascota es opcional
            // (cliente nuevo que aún no registra a su mascota).
            if (string.IsNullOrWhiteSpace(x.Motivo) && !x.MascotaId.HasValue)
                throw new ArgumentException("Indica el motivo o la mascota de la cita.");
        }
    }
}
