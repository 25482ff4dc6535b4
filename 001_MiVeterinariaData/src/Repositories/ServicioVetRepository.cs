/*
 * Reads and writes veterinary services, each with three size-based prices, through Dapper against
 * the servicios_vet table. Every method opens and disposes its own connection, and deletion only
 * clears the active flag.
 */
using System.Collections.Generic;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories;

public class ServicioVetRepository : RepositoryBase, IServicioVetRepository
{
    /// <summary>
    /// Column list ends with a space so it can be joined straight to the FROM clause.
    /// </summary>
    private const string Cols = @"id, nombre, descripcion, precio_chico, precio_mediano, precio_grande, duracion_minutos, activo ";

    public ServicioVetRepository(IDbConnectionFactory factory) : base(factory) { }

    public List<ServicioVet> Listar(bool soloActivos)
    {
        // The filter also ends with a space before ORDER BY is appended.
        var filtro = soloActivos ? "WHERE activo = 1 " : "";
        using var conn = Open();
        return conn.Query<ServicioVet>("SELECT " + Cols + "FROM servicios_vet " + filtro + "ORDER BY nombre").AsList();
    }

    public ServicioVet? ObtenerPorId(int id)
    {
        using var conn = Open();
        // Returns null when no row has that id.
        return conn.QueryFirstOrDefault<ServicioVet>("SELECT " + Cols + "FROM servicios_vet WHERE id = @id", new { id });
    }

    public int Crear(ServicioVet x)
    {
        using var conn = Open();
        // Activo is stored as 1 or 0; the insert and last_insert_rowid run in one command, so the
        // new id comes from the same connection.
        return conn.ExecuteScalar<int>(
            @"INSERT INTO servicios_vet (nombre, descripcion, precio_chico, precio_mediano, precio_grande, duracion_minutos, activo)
              VALUES (@Nombre, @Descripcion, @PrecioChico, @PrecioMediano, @PrecioGrande, @DuracionMinutos, @Activo);
              SELECT last_insert_rowid();",
            new
            {
                x.Nombre,
                x.Descripcion,
                x.PrecioChico,
                x.PrecioMediano,
                x.PrecioGrande,
                x.DuracionMinutos,
                Activo = x.Activo ? 1 : 0
            });
    }

    public void Actualizar(ServicioVet x)
    {
        using var conn = Open();
        // Every column is overwritten; an unknown id updates nothing and raises no error.
        conn.Execute(
            @"UPDATE servicios_vet
              SET nombre=@Nombre, descripcion=@Descripcion,
                  precio_chico=@PrecioChico, precio_mediano=@PrecioMediano, precio_grande=@PrecioGrande,
                  duracion_minutos=@DuracionMinutos, activo=@Activo
              WHERE id=@Id",
            new
            {
                x.Nombre,
                x.Descripcion,
                x.PrecioChico,
                x.PrecioMediano,
                x.PrecioGrande,
                x.DuracionMinutos,
                Activo = x.Activo ? 1 : 0,
                x.Id
            });
    }

    public void Eliminar(int id)
    {
        // Desactivación suave.
        using var conn = Open();
        // The row stays, so ObtenerPorId and Listar(false) still return it.
        conn.Execute("UPDATE servicios_vet SET activo = 0 WHERE id = @id", new { id });
    }

    public int Contar()
    {
        using var conn = Open();
        // Counts inactive services too.
        return conn.ExecuteScalar<int>("SELECT COUNT(1) FROM servicios_vet");
    }
}
