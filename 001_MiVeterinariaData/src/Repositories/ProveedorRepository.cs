/*
 * Reads and writes suppliers in the proveedores table, opening a connection for each call. Writes
 * map Activo to 1 or 0, and Eliminar only clears activo, so a supplier is never removed.
 */
using System.Collections.Generic;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    public class ProveedorRepository : RepositoryBase, IProveedorRepository
    {
        public ProveedorRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<Proveedor> Listar(bool soloActivos)
        {
            var where = soloActivos ? "WHERE activo = 1 " : "";
            using var cn = Open();
            // With soloActivos false, inactive suppliers are included; rows come back ordered by
            // name.
            return cn.Query<Proveedor>(
                "SELECT id, nombre, contacto, telefono, correo, activo FROM proveedores " + where + "ORDER BY nombre")
                .AsList();
        }

        public Proveedor ObtenerPorId(int id)
        {
            using var cn = Open();
            // Returns null for an unknown id; inactive suppliers are returned as well.
            return cn.QueryFirstOrDefault<Proveedor>(
                "SELECT id, nombre, contacto, telefono, correo, activo FROM proveedores WHERE id = @id", new { id });
        }

        public int Crear(Proveedor p)
        {
            using var cn = Open();
            // The new row's id comes from last_insert_rowid in the same command.
            return cn.ExecuteScalar<int>(
                @"INSERT INTO proveedores (nombre, contacto, telefono, correo, activo)
                  VALUES (@Nombre, @Contacto, @Telefono, @Correo, @Activo); SELECT last_insert_rowid();",
                new { p.Nombre, p.Contacto, p.Telefono, p.Correo, Activo = p.Activo ? 1 : 0 });
        }

        public void Actualizar(Proveedor p)
        {
            using var cn = Open();
            // Writes activo as well, so an update can reactivate a deleted supplier; an unknown Id
            // changes nothing and raises no error.
            cn.Execute(
                @"UPDATE proveedores SET nombre = @Nombre, contacto = @Contacto, telefono = @Telefono,
                      correo = @Correo, activo = @Activo
                  WHERE id = @Id",
                new { p.Nombre, p.Contacto, p.Telefono, p.Correo, Activo = p.Activo ? 1 : 0, p.Id });
        }

        /// <summary>
        /// Soft delete: purchases and receptions keep pointing at the supplier, which still
        /// appears with Listar(false).
        /// </summary>
        public void Eliminar(int id)
        {
            using var cn = Open();
            // An unknown id updates no row and does not throw.
            cn.Execute("UPDATE proveedores SET activo = 0 WHERE id = @id", new { id });
        }
    }
}
