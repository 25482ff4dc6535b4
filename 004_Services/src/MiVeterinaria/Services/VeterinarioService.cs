using System;
using System.Collections.Generic;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Services
{
    // Capa de negocio del catálogo de veterinarios/especialistas.
    // Es deliberadamente delgada: normaliza el texto y valida antes de delegar
    // al repositorio. La asignación de un veterinario a una consulta, cita o
    // cirugía NO vive aquí — cada pantalla sigue guardando su propio campo
    // "veterinario" como texto para no reescribir esos flujos.
    public class VeterinarioService
    {
        private readonly IVeterinarioRepository _repo;
        public VeterinarioService(IVeterinarioRepository repo) { _repo = repo; }

        /// <summary>Veterinarios hábiles. Con <c>soloActivos=false</c> también los inactivos.</summary>
        public List<Veterinario> Listar(bool soloActivos = true) => _repo.Listar(soloActivos);

        public int Crear(Veterinario x)
        {
            Validar(x); Normalizar(x);
            // New vets are always created active, whatever the caller sets. Actualizar stores the
            // Activo value it receives.
            x.Activo = true;
            return _repo.Crear(x);
        }

        public void Actualizar(Veterinario x)
        {
            // The name is validated before trimming, so a whitespace-only name is rejected.
            Validar(x); Normalizar(x);
            _repo.Actualizar(x);
        }

        /// <summary>Baja lógica: el registro deja de aparecer, pero no se borra.</summary>
        public void Eliminar(int id) => _repo.Eliminar(id);

        /// <summary>
        /// Null text fields are stored as empty strings.
        /// </summary>
        private static void Normalizar(Veterinario x)
        {
            x.Nombre = (x.Nombre ?? "").Trim();
            x.Cedula = (x.Cedula ?? "").Trim();
            x.Especialidad = (x.Especialidad ?? "").Trim();
            x.Telefono = (x.Telefono ?? "").Trim();
        }

        private static void Validar(Veterinario x)
        {
            if (x == null) throw new ArgumentNullException("x");
            if (string.IsNullOrWhiteSpace(x.Nombre))
                throw new ArgumentException("El nombre del veterinario es obligatorio.");
        }
    }
}
