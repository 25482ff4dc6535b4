/*
 * Reads and writes the clients table, storing the Activo flag as the integer 1 or 0. Deleting a
 * client is a soft delete that clears the flag, so the row stays available to anything that still
 * refers to its id. Listar can hide those inactive rows, while ObtenerPorId still finds them.
 */
using System.Collections.Generic;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    public class ClienteRepository : RepositoryBase, IClienteRepository
    {
        public ClienteRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<Cliente> Listar(bool soloActivos)
        {
            // The fragment ends in a space so it sits directly before ORDER BY. When soloActivos
            // is false it is empty, and inactive clients are listed too.
            var where = soloActivos ? "WHERE activo = 1 " : "";
            using (var c = Open())
                return c.Query<Cliente>(
                    $"SELECT id, nombre, telefono, correo, direccion, notas, activo FROM clientes {where}ORDER BY nombre").AsList();
        }

        /// <summary>
        /// Returns null when no row has the id.
        /// </summary>
        public Cliente ObtenerPorId(int id)
        {
            using (var c = Open())
                return c.QueryFirstOrDefault<Cliente>(
                    "SELECT id, nombre, telefono, correo, direccion, notas, activo FROM clientes WHERE id = @id", new { id });
        }

        /// <summary>
        /// Returns the new id from last_insert_rowid in the same command. Unlike the appointment
        /// insert, it does not write the id back onto x.
        /// </summary>
        public int Crear(Cliente x)
        {
            using (var c = Open())
                return c.ExecuteScalar<int>(
                    @"INSERT INTO clientes (nombre, telefono, correo, direccion, notas, activo)
                      VALUES (@Nombre, @Telefono, @Correo, @Direccion, @Notas, @Activo);
                      SELECT last_insert_rowid();",
                    new { x.Nombre, x.Telefono, x.Correo, x.Direccion, x.Notas, Activo = x.Activo ? 1 : 0 });
        }

        public void Actualizar(Cliente x)
        {
            using (var c = Open())
                c.Execute(
                    @"UPDATE clientes SET nombre = @Nombre, telefono = @Telefono, correo = @Correo,
                      direccion = @Direccion, notas = @Notas, activo = @Activo WHERE id = @Id",
                    new { x.Nombre, x.Telefono, x.Correo, x.Direccion, x.Notas, Activo = x.Activo ? 1 : 0, x.Id });
        }

        /// <summary>
        /// Soft delete: only activo changes. Listar(true) then hides the client, but the row and
        /// its links remain.
        /// </summary>
        public void Eliminar(int id)
        {
            using (var c = Open())
                c.Execute("UPDATE clientes SET activo = 0 WHERE id = @id", new { id });
        }
    }
}
