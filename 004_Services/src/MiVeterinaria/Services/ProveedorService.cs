/*
 * Requires a supplier name and trims it before saving. New suppliers are always created active,
 * while updates keep whatever Activo the caller set.
 */
using System;
using System.Collections.Generic;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Services
{
    public class ProveedorService
    {
        private readonly IProveedorRepository _repo;
        public ProveedorService(IProveedorRepository repo) { _repo = repo; }

        public List<Proveedor> Listar(bool soloActivos = true) => _repo.Listar(soloActivos);
        public Proveedor ObtenerPorId(int id) => _repo.ObtenerPorId(id);

        public int Crear(Proveedor p)
        {
            // Validar runs before trimming, so a null supplier gets ArgumentNullException rather
            // than failing on Trim.
            Validar(p);
            p.Nombre = p.Nombre.Trim();
            p.Activo = true;
            return _repo.Crear(p);
        }

        public void Actualizar(Proveedor p)
        {
            Validar(p);
            p.Nombre = p.Nombre.Trim();
            _repo.Actualizar(p);
        }

        public void Eliminar(int id) => _repo.Eliminar(id);

        private static void Validar(Proveedor p)
        {
            if (p == null) throw new ArgumentNullException("p");
            if (string.IsNullOrWhiteSpace(p.Nombre)) throw new ArgumentException("El nombre del proveedor es obligatorio.");
        }
    }
}
