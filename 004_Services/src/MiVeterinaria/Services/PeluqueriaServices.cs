/*
 * Wraps the service-catalog and pet repositories with validation and normalization before every
 * create or update, while reads and deletes go straight to the repository. Each Crear validates,
 * cleans the text fields, forces the record to active and returns the id the repository gives
 * back. Actualizar repeats the validation and cleaning but leaves Activo as the caller set it. The
 * catalog can seed a default set of services, but only into an empty repository. A small result
 * type pairs a sale with the change handed back.
 */
using System;
using System.Collections.Generic;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Enums;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// Catálogo de servicios de consulta (consulta, vacunación, baño, corte de uñas…).
    /// </summary>
    public class ServicioVetService
    {
        private readonly IServicioVetRepository _repo;
        public ServicioVetService(IServicioVetRepository repo) { _repo = repo; }

        public List<ServicioVet> Listar(bool soloActivos = true) { return _repo.Listar(soloActivos); }
        public ServicioVet ObtenerPorId(int id) { return _repo.ObtenerPorId(id); }

        public int Crear(ServicioVet x)
        {
            // Validar must run before the Trim, because it rejects a null or blank name that Trim
            // would otherwise fail on.
            Validar(x);
            x.Nombre = x.Nombre.Trim();
            x.Activo = true;
            return _repo.Crear(x);
        }
        public void Actualizar(ServicioVet x)
        {
            Validar(x);
            x.Nombre = x.Nombre.Trim();
            _repo.Actualizar(x);
        }
        public void Eliminar(int id) { _repo.Eliminar(id); }

        /// <summary>Carga el catálogo típico de una clínica pequeña (solo si está vacío).</summary>
        public void AsegurarCatalogoInicial()
        {
            // Seeding is skipped if any row exists. Each default service goes through Crear, so it
            // is validated, trimmed and marked active like any user entry.
            if (_repo.Contar() > 0) return;
            Crear(new ServicioVet { Nombre = "Consulta general", Descripcion = "Revisión clínica y valoración", PrecioChico = 250m, PrecioMediano = 300m, PrecioGrande = 350m, DuracionMinutos = 20 });
            Crear(new ServicioVet { Nombre = "Vacunación", Descripcion = "Aplicación de vacuna (no incluye el biológico)", PrecioChico = 150m, PrecioMediano = 180m, PrecioGrande = 200m, DuracionMinutos = 15 });
            Crear(new ServicioVet { Nombre = "Desparasitación", Descripcion = "Desparasitante interno o externo", PrecioChico = 120m, PrecioMediano = 150m, PrecioGrande = 180m, DuracionMinutos = 10 });
            Crear(new ServicioVet { Nombre = "Baño y estética", Descripcion = "Baño, secado y corte según la raza", PrecioChico = 180m, PrecioMediano = 250m, PrecioGrande = 350m, DuracionMinutos = 40 });
            Crear(new ServicioVet { Nombre = "Corte de uñas", Descripcion = "Corte y limado de uñas", PrecioChico = 60m, PrecioMediano = 80m, PrecioGrande = 100m, DuracionMinutos = 10 });
        }

        private static void Validar(ServicioVet x)
        {
            if (x == null) throw new ArgumentNullException("x");
            if (string.IsNullOrWhiteSpace(x.Nombre)) throw new ArgumentException("El nombre del servicio es obligatorio.");
            // Each size price may be zero but not negative.
            if (x.PrecioChico < 0m || x.PrecioMediano < 0m || x.PrecioGrande < 0m) throw new ArgumentException("Los precios no pueden ser negativos.");
            // Accepts 0 to 1440 minutes inclusive, so a zero duration passes.
            if (x.DuracionMinutos < 0 || x.DuracionMinutos > 1440) throw new ArgumentException("La duración estimada no es válida.");
        }
    }

    /// <summary>
    /// Pacientes (mascotas) de la peluquería.
    /// </summary>
    public class MascotaService
    {
        private readonly IMascotaRepository _repo;
        public MascotaService(IMascotaRepository repo) { _repo = repo; }

        public List<Mascota> Listar(string termino = "", bool soloActivos = true) { return _repo.Listar(termino, soloActivos); }
        public List<Mascota> ListarPorDueno(int clienteId) { return _repo.ListarPorDueno(clienteId); }
        public Mascota ObtenerPorId(int id) { return _repo.ObtenerPorId(id); }

        public int Crear(Mascota x)
        {
            Validar(x);
            // Normalizar runs after Validar, so Nombre is already known to be non-blank. Its null
            // checks protect the optional fields.
            Normalizar(x);
            x.Activo = true;
            return _repo.Crear(x);
        }
        public void Actualizar(Mascota x)
        {
            Validar(x);
            Normalizar(x);
            _repo.Actualizar(x);
        }
        public void Eliminar(int id) { _repo.Eliminar(id); }

        private static void Normalizar(Mascota x)
        {
            x.Nombre = (x.Nombre ?? "").Trim();
            // A blank species becomes "perro". Any other value is stored trimmed and lowercased,
            // so "Gato " becomes "gato".
            x.Especie = string.IsNullOrWhiteSpace(x.Especie) ? "perro" : x.Especie.Trim().ToLowerInvariant();
            x.Raza = (x.Raza ?? "").Trim();
            x.Sexo = (x.Sexo ?? "").Trim().ToLowerInvariant();
            x.Color = (x.Color ?? "").Trim();
            x.Microchip = (x.Microchip ?? "").Trim();
            // Any size that TamanosMascota.EsValido rejects, including null, is silently replaced
            // by "chico" rather than raising an error.
            if (!TamanosMascota.EsValido(x.Tamano)) x.Tamano = "chico";
        }

        private static void Validar(Mascota x)
        {
            if (x == null) throw new ArgumentNullException("x");
            if (string.IsNullOrWhiteSpace(x.Nombre)) throw new ArgumentException("El nombre de la mascota es obligatorio.");
            // The limit applies to the trimmed name, so surrounding spaces do not count toward the
            // 60 characters.
            if (x.Nombre.Trim().Length > 60) throw new ArgumentException("El nombre no puede superar 60 caracteres.");
            // Weight is optional. When present it must lie between 0 and 500 inclusive.
            if (x.Peso.HasValue && (x.Peso.Value < 0m || x.Peso.Value > 500m)) throw new ArgumentException("El peso registrado no es válido.");
            // Only the dates are compared, so a birth date of today is accepted whatever its time
            // part.
            if (x.FechaNacimiento.HasValue && x.FechaNacimiento.Value.Date > DateTime.Today) throw new ArgumentException("La fecha de nacimiento no puede ser futura.");
        }
    }

    /// Resultado de cobrar una orden: la venta creada y el cambio entregado.
    public class CobroOrdenResultado
    {
        public Core.Models.Venta Venta { get; set; }
        /// <summary>
        /// Holds the change returned to the customer, separate from the sale totals.
        /// </summary>
        public decimal Cambio { get; set; }
    }
}
