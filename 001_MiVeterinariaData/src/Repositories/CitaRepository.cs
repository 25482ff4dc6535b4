/*
 * Stores and reads appointments in the citas table through Dapper, with each method opening its
 * own connection and disposing it before returning. The read methods share the Sel prefix, which
 * left-joins pets and clients so an appointment whose pet or client is missing still comes back,
 * with null names. Crear needs two statements: it inserts the row, then derives a folio from the
 * new id. It writes both values back onto the object it was given.
 */
using System;
using System.Collections.Generic;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    public class CitaRepository : RepositoryBase, ICitaRepository
    {
        /// <summary>
        /// The trailing space lets each caller append its WHERE clause directly.
        /// mascota_descripcion joins species and breed with a space and trims the result, so
        /// species 'Perro' with a null breed yields 'Perro'.
        /// </summary>
        private const string Sel =
            "SELECT c.id, c.folio, c.fecha, c.mascota_id, c.cliente_id, c.motivo, c.veterinario, c.nota, c.estado, " +
            "m.nombre AS mascota_nombre, TRIM(COALESCE(m.especie,'') || ' ' || COALESCE(m.raza,'')) AS mascota_descripcion, " +
            "cl.nombre AS cliente_nombre, cl.telefono AS cliente_telefono " +
            "FROM citas c LEFT JOIN mascotas m ON m.id=c.mascota_id LEFT JOIN clientes cl ON cl.id=c.cliente_id ";
        public CitaRepository(IDbConnectionFactory factory) : base(factory) { }

        public int Crear(Cita x)
        {
            using (var c = Open())
            {
                // The insert and last_insert_rowid run as one command on the same connection, so
                // the scalar is the id of the row just added. fecha_registro takes the local
                // clock, not a value from the caller.
                var id = c.ExecuteScalar<int>(
                    @"INSERT INTO citas (fecha, mascota_id, cliente_id, motivo, veterinario, nota, estado, fecha_registro)
                      VALUES (@Fecha, @MascotaId, @ClienteId, @Motivo, @Veterinario, @Nota, @Estado, @Reg);
                      SELECT last_insert_rowid();",
                    new { x.Fecha, x.MascotaId, x.ClienteId, x.Motivo, x.Veterinario, x.Nota, x.Estado, Reg = DateTime.Now });
                // The id is padded to six digits, so id 42 becomes "CITA-000042". Ids above 999999
                // simply print more digits.
                var folio = "CITA-" + id.ToString("D6");
                c.Execute("UPDATE citas SET folio=@folio WHERE id=@id", new { folio, id });
                x.Id = id;
                x.Folio = folio;
                return id;
            }
        }

        /// <summary>
        /// Rewrites every editable column but leaves folio and fecha_registro untouched. An id that
        /// matches no row changes nothing and raises no error.
        /// </summary>
        public void Actualizar(Cita x)
        {
            using (var c = Open())
                c.Execute(
                    @"UPDATE citas SET fecha=@Fecha, mascota_id=@MascotaId, cliente_id=@ClienteId,
                      motivo=@Motivo, veterinario=@Veterinario, nota=@Nota, estado=@Estado WHERE id=@Id",
                    new { x.Fecha, x.MascotaId, x.ClienteId, x.Motivo, x.Veterinario, x.Nota, x.Estado, x.Id });
        }

        /// <summary>
        /// The range is half-open: desde is included and hasta is not. Passing one midnight and the
        /// next midnight returns exactly one day.
        /// </summary>
        public List<Cita> ListarRango(DateTime desde, DateTime hasta)
        {
            using (var c = Open())
                return c.Query<Cita>(Sel + "WHERE c.fecha >= @desde AND c.fecha < @hasta ORDER BY c.fecha",
                    new { desde, hasta }).AsList();
        }

        public List<Cita> ListarPorMascota(int mascotaId)
        {
            using (var c = Open())
                return c.Query<Cita>(Sel + "WHERE c.mascota_id=@mascotaId ORDER BY c.fecha DESC",
                    new { mascotaId }).AsList();
        }

        public List<Cita> Buscar(string termino)
        {
            var q = (termino ?? "").Trim();
            using (var c = Open())
                return c.Query<Cita>(
                    Sel + @"WHERE @q='' OR c.folio LIKE @like OR c.motivo LIKE @like OR c.veterinario LIKE @like
                            OR m.nombre LIKE @like OR cl.nombre LIKE @like OR cl.telefono LIKE @like
                            ORDER BY c.fecha DESC LIMIT 300",
                    new { q, like = "%" + q + "%" }).AsList();
        }

        public void CambiarEstado(int id, string estado)
        {
            using (var c = Open())
                c.Execute("UPDATE citas SET estado=@estado WHERE id=@id", new { estado, id });
        }

        /// <summary>
        /// Removes the row outright, unlike clients, which are only marked inactive.
        /// </summary>
        public void Eliminar(int id)
        {
            using (var c = Open())
                c.Execute("DELETE FROM citas WHERE id=@id", new { id });
        }
    }
}
