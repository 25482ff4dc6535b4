/*
 * Reads and writes pets in the mascotas table through Dapper, joining each pet's owner name from
 * clientes. Crear and Actualizar set sync_pendiente=1, and so does Eliminar, which is a soft
 * delete that clears activo rather than removing the row. Booleans are stored as 0/1 integers.
 */
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;
using System;
using System.Collections.Generic;

namespace MiVeterinaria.Data.Repositories
{
    public class MascotaRepository : RepositoryBase, IMascotaRepository
    {
        /// <summary>
        /// Shared column list. It expects the aliases m and c, returns the owner name as
        /// cliente_nombre, and ends in a space so FROM can follow.
        /// </summary>
        const string Cols = "m.id, m.cliente_id, m.nombre, m.especie, m.raza, m.sexo, m.fecha_nacimiento, m.peso, " +
            "m.color, m.esterilizado, m.microchip, m.foto, m.tamano, m.notas, m.activo, m.fecha_registro, c.nombre AS cliente_nombre ";

        public MascotaRepository(IDbConnectionFactory factory) : base(factory)
        {
        }

        /// <summary>Listado con límite de filas.</summary>
        public List<Mascota> Listar(string termino, bool soloActivos)
        {
            // A null or blank term becomes empty, which disables the text filter. Otherwise it
            // matches anywhere in the name, species, breed, microchip or owner name. With
            // soloActivos false, deactivated pets are included. Results are capped at 300 rows,
            // ordered by name.
            string t = (termino ?? "").Trim();
            using (var c = Open())
            {
                return c.Query<Mascota>("SELECT " + Cols + @"
                                         FROM mascotas m LEFT JOIN clientes c ON c.id=m.cliente_id
                                         WHERE (@solo=0 OR m.activo=1)
                                           AND (@q='' OR m.nombre LIKE @like OR m.especie LIKE @like OR m.raza LIKE @like
                                                OR m.microchip LIKE @like OR c.nombre LIKE @like)
                                         ORDER BY m.nombre LIMIT 300",
                    new { solo = soloActivos ? 1 : 0, q = t, like = "%" + t + "%" }).AsList();
            }
        }

        /// <summary>
        /// Only the owner's active pets, unlimited, ordered by name.
        /// </summary>
        public List<Mascota> ListarPorDueno(int clienteId)
        {
            using (var c = Open())
            {
                return c.Query<Mascota>("SELECT " + Cols + @"
                                         FROM mascotas m LEFT JOIN clientes c ON c.id=m.cliente_id
                                         WHERE m.activo=1 AND m.cliente_id=@clienteId ORDER BY m.nombre", new { clienteId }).AsList();
            }
        }

        /// <summary>
        /// Also returns inactive pets. Returns null when the id is unknown.
        /// </summary>
        public Mascota ObtenerPorId(int id)
        {
            using (var c = Open())
            {
                return c.QueryFirstOrDefault<Mascota>("SELECT " + Cols + @"
                                                      FROM mascotas m LEFT JOIN clientes c ON c.id=m.cliente_id
                                                      WHERE m.id=@id", new { id });
            }
        }

        /// <summary>
        /// Returns the new id through last_insert_rowid in the same command. fecha_registro comes
        /// from the local clock rather than from x. uid is a new Guid written as 32 hex digits
        /// without dashes.
        /// </summary>
        public int Crear(Mascota x)
        {
            using (var c = Open())
            {
                const string sql = @"
                    INSERT INTO mascotas (cliente_id, nombre, especie, raza, sexo, fecha_nacimiento, peso, color,
                        esterilizado, microchip, foto, tamano, notas, activo, fecha_registro, uid, sync_pendiente)
                    VALUES (@ClienteId, @Nombre, @Especie, @Raza, @Sexo, @FechaNacimiento, @Peso, @Color, @Esterilizado,
                        @Microchip, @Foto, @Tamano, @Notas, @Activo, @Fecha, @Uid, 1);
                    SELECT last_insert_rowid();";
                return c.ExecuteScalar<int>(sql, new
                {
                    x.ClienteId,
                    x.Nombre,
                    x.Especie,
                    x.Raza,
                    Sexo = x.Sexo,
                    x.FechaNacimiento,
                    x.Peso,
                    x.Color,
                    Esterilizado = x.Esterilizado ? 1 : 0,
                    x.Microchip,
                    x.Foto,
                    x.Tamano,
                    x.Notas,
                    Activo = x.Activo ? 1 : 0,
                    Fecha = DateTime.Now,
                    Uid = Guid.NewGuid().ToString("N")
                });
            }
        }

        /// <summary>
        /// Overwrites every editable column from x, activo included, so this call can also
        /// reactivate a pet. fecha_registro and uid keep their creation values. An unknown Id
        /// updates no row and raises no error.
        /// </summary>
        public void Actualizar(Mascota x)
        {
            using (var c = Open())
            {
                const string sql = @"
                    UPDATE mascotas SET cliente_id=@ClienteId, nombre=@Nombre, especie=@Especie, raza=@Raza, sexo=@Sexo,
                        fecha_nacimiento=@FechaNacimiento, peso=@Peso, color=@Color, esterilizado=@Esterilizado,
                        microchip=@Microchip, foto=@Foto, tamano=@Tamano, notas=@Notas, activo=@Activo,
                        sync_pendiente=1
                    WHERE id=@Id";
                c.Execute(sql, new
                {
                    x.ClienteId,
                    x.Nombre,
                    x.Especie,
                    x.Raza,
                    Sexo = x.Sexo,
                    x.FechaNacimiento,
                    x.Peso,
                    x.Color,
                    Esterilizado = x.Esterilizado ? 1 : 0,
                    x.Microchip,
                    x.Foto,
                    x.Tamano,
                    x.Notas,
                    Activo = x.Activo ? 1 : 0,
                    x.Id
                });
            }
        }

        /// <summary>
        /// The row stays. It is hidden from ListarPorDueno and from Listar with soloActivos, and is
        /// flagged for sync.
        /// </summary>
        public void Eliminar(int id)
        {
            using (var c = Open())
            {
                c.Execute("UPDATE mascotas SET activo=0, sync_pendiente=1 WHERE id=@id", new { id });
            }
        }
    }
}
