/*
 * Reads and writes categories in the categorias table with Dapper. Eliminar is a soft delete that
 * only sets activo to 0, so Listar(false), ObtenerPorId and the name lookup still return removed
 * categories, and Actualizar can reactivate one.
 */
using System.Collections.Generic;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    public class CategoriaRepository : RepositoryBase, ICategoriaRepository
    {
        public CategoriaRepository(IDbConnectionFactory factory) : base(factory)
        { }

        public List<Categoria> Listar(bool soloActivas)
        {
            // A fixed WHERE fragment is chosen by the flag and spliced in before ORDER BY, so both
            // variants stay sorted by name.
            string where = soloActivas ? "WHERE activo = 1 " : "";
            using var cn = Open();
            return cn.Query<Categoria>(
                "SELECT id, nombre, activo FROM categorias " + where + "ORDER BY nombre")
                .AsList();
        }

        public Categoria ObtenerPorId(int id)
        {
            using var cn = Open();
            return cn.QueryFirstOrDefault<Categoria>(
                "SELECT id, nombre, activo FROM categorias WHERE id = @id", new { id });
        }

        public Categoria ObtenerPorNombreIncluyendoInactivas(string nombre)
        {
            // A null or blank name returns null without querying.
            if (string.IsNullOrWhiteSpace(nombre)) return null;
            using var cn = Open();
            // COLLATE NOCASE makes the match case-insensitive for ASCII letters, so perros finds
            // Perros. Inactive rows are included.
            return cn.QueryFirstOrDefault<Categoria>(
                "SELECT id, nombre, activo FROM categorias WHERE nombre = @nombre COLLATE NOCASE",
                new { nombre });
        }

        public int Crear(Categoria categoria)
        {
            using var cn = Open();
            // The insert and last_insert_rowid run in one command on the same connection and
            // return the new category's id.
            return cn.ExecuteScalar<int>(
                @"INSERT INTO categorias (nombre, activo)
                  VALUES (@Nombre, @Activo); SELECT last_insert_rowid();",
                new { categoria.Nombre, Activo = categoria.Activo ? 1 : 0 });
        }

        public void Actualizar(Categoria categoria)
        {
            using var cn = Open();
            // Activo is stored as 1 or 0. An id with no matching row updates nothing and raises no
            // error.
            cn.Execute(
                "UPDATE categorias SET nombre = @Nombre, activo = @Activo WHERE id = @Id",
                new { categoria.Nombre, Activo = categoria.Activo ? 1 : 0, categoria.Id });
        }

        public void Eliminar(int id)
        {
            using var cn = Open();
            cn.Execute("UPDATE categorias SET activo = 0 WHERE id = @id", new { id });
        }
    }
}
