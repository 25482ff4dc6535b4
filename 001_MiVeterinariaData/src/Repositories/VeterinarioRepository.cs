/*
 * Reads and writes the veterinarios table and opens a fresh connection for each call through the
 * base class. Deletion is soft: Eliminar sets activo to 0, so the row still appears in
 * Listar(false) and in Contar.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    public class VeterinarioRepository : RepositoryBase, IVeterinarioRepository
    {
        public VeterinarioRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<Veterinario> Listar(bool soloActivos)
        {
            // The trailing space keeps the filter apart from ORDER BY. When soloActivos is false
            // the string is empty, and all rows come back sorted by nombre.
            string where = soloActivos ? "WHERE activo = 1 " : "";
            using (IDbConnection conn = Open())
            {
                return conn.Query<Veterinario>(
                    "SELECT id, nombre, cedula, especialidad, telefono, activo FROM veterinarios " + where + "ORDER BY nombre").AsList();
            }
        }

        public int Crear(Veterinario x)
        {
            using (IDbConnection conn = Open())
            {
                // The insert and last_insert_rowid run as one command on the same connection, so
                // the value returned is the new row's id.
                return conn.ExecuteScalar<int>(
                    @"INSERT INTO veterinarios (nombre, cedula, especialidad, telefono, activo) VALUES (@Nombre, @Cedula, @Especialidad, @Telefono, @Activo);
                      SELECT last_insert_rowid();",
                    new { x.Nombre, x.Cedula, x.Especialidad, x.Telefono, Activo = x.Activo ? 1 : 0 });
            }
        }

        public void Actualizar(Veterinario x)
        {
            using (IDbConnection conn = Open())
            {
                conn.Execute(
                    @"UPDATE veterinarios SET nombre=@Nombre, cedula=@Cedula, especialidad=@Especialidad,
                      telefono=@Telefono, activo=@Activo WHERE id=@Id",
                    new { x.Nombre, x.Cedula, x.Especialidad, x.Telefono, Activo = x.Activo ? 1 : 0, x.Id });
            }
        }

        public void Eliminar(int id)
        {
            using (IDbConnection conn = Open())
            {
                conn.Execute("UPDATE veterinarios SET activo=0 WHERE id=@id", new { id });
            }
        }

        public int Contar()
        {
            using (IDbConnection conn = Open())
            {
                // Counts every row, inactive ones included.
                return conn.ExecuteScalar<int>("SELECT COUNT(1) FROM veterinarios");
            }
        }
    }
}
