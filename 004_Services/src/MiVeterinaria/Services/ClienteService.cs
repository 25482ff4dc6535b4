/*
 * Wraps the client repository with checks. Crear and Actualizar both validate, then trim the text
 * fields before saving, and Crear also marks the new client active. Reads and deletion go straight
 * to the repository.
 */
using System;
using System.Collections.Generic;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Services
{
    public class ClienteService
    {
        private readonly IClienteRepository _repo;
        public ClienteService(IClienteRepository repo) { _repo = repo; }

        public List<Cliente> Listar(bool soloActivos = true) => _repo.Listar(soloActivos);
        public Cliente ObtenerPorId(int id) => _repo.ObtenerPorId(id);

        public int Crear(Cliente x)
        {
            Validar(x);
            Normalizar(x);
            x.Activo = true;
            return _repo.Crear(x);
        }

        public void Actualizar(Cliente x)
        {
            Validar(x);
            Normalizar(x);
            _repo.Actualizar(x);
        }

        public void Eliminar(int id) => _repo.Eliminar(id);

        /// <summary>
        /// Only a null client or a blank name is refused; every other field may be empty.
        /// </summary>
        private static void Validar(Cliente x)
        {
            if (x == null) throw new ArgumentNullException("x");
            if (string.IsNullOrWhiteSpace(x.Nombre)) throw new ArgumentException("El nombre del cliente es obligatorio.");
        }

        /// <summary>
        /// Must run after Validar, which ensures Nombre is not null. Null optional fields become
        /// empty strings, so a null Telefono is saved as "".
        /// </summary>
        private static void Normalizar(Cliente x)
        {
            x.Nombre = x.Nombre.Trim();
            x.Telefono = (x.Telefono ?? "").Trim();
            x.Correo = (x.Correo ?? "").Trim();
            x.Direccion = (x.Direccion ?? "").Trim();
            x.Notas = (x.Notas ?? "").Trim();
        }
    }
}
