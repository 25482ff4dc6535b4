/*
 * Stores laboratory studies for pets in SQLite through Dapper, along with their ordered result
 * parameters, attachments, a version snapshot per save and an audit row. Listar and Obtener read
 * through the shared Select join. Obtener then loads parameters and attachments with two more
 * queries. Guardar validates, inserts or updates the study, replaces its child rows, and writes
 * the version and audit rows, all in one transaction.
 */
using Dapper;
using MiVeterinaria.Core.Models;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MiVeterinaria.Data.Repositories
{
    public sealed class LaboratorioRepository : RepositoryBase
    {
        /// <summary>
        /// Shared by Listar and Obtener, which append their WHERE after its trailing space. The pet
        /// is an inner join, so a study without its pet row is not returned. Owner and consultation
        /// are left joins, so their names come back null when absent.
        /// </summary>
        private const string Select =
            "SELECT e.*, m.nombre AS MascotaNombre, c.nombre AS ClienteNombre, q.folio AS ConsultaFolio " +
            "FROM lab_estudios e JOIN mascotas m ON m.id=e.mascota_id LEFT JOIN clientes c ON c.id=m.cliente_id " +
            "LEFT JOIN consultas q ON q.id=e.consulta_id ";

        public LaboratorioRepository(Core.Interfaces.IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// A null mascotaId, an empty estado or an empty termino each turns that filter off.
        /// termino matches as a substring of the study, pet or owner name, or of a code built from
        /// the id: termino 42 matches LAB-000042. Without a pet filter, at most 1000 rows come
        /// back, newest first.
        /// </summary>
        public System.Collections.Generic.List<EstudioLaboratorio> Listar(int? mascotaId, string termino, string estado)
        {
            using (var c = Open())
                return c.Query<EstudioLaboratorio>(Select +
                    "WHERE (@mascotaId IS NULL OR e.mascota_id=@mascotaId) " +
                    "AND (@estado='' OR e.estado=@estado) " +
                    "AND (@termino='' OR e.nombre LIKE @buscar OR m.nombre LIKE @buscar " +
                    "OR c.nombre LIKE @buscar OR ('LAB-' || printf('%06d',e.id)) LIKE @buscar) " +
                    "ORDER BY e.fecha_solicitud DESC,e.id DESC" + (mascotaId == null ? " LIMIT 1000" : ""),
                    new { mascotaId, estado, termino, buscar = "%" + termino + "%" }).AsList();
        }

        /// <summary>
        /// Returns null for an unknown id. With incluirContenido false, attachments come back with
        /// null contenido and their bytes are not read.
        /// </summary>
        public EstudioLaboratorio Obtener(int id, bool incluirContenido = true)
        {
            using (var c = Open())
            {
                var x = c.QuerySingleOrDefault<EstudioLaboratorio>(Select + "WHERE e.id=@id", new { id });
                if (x == null) return null;
                x.Parametros = c.Query<ResultadoLaboratorio>(
                    "SELECT parametro,valor,unidad,referencia FROM lab_resultados WHERE estudio_id=@id ORDER BY posicion", new { id }).AsList();
                x.Adjuntos = c.Query<AdjuntoLaboratorio>(
                    "SELECT id,nombre," + (incluirContenido ? "contenido" : "NULL AS contenido") + " FROM lab_adjuntos WHERE estudio_id=@id ORDER BY id", new { id }).AsList();
                return x;
            }
        }

        /// <summary>
        /// Returns the study id. An Id of 0 inserts. Any other Id updates that row and needs
        /// x.Revision to equal the stored revision. Each failed check throws before Commit, so
        /// nothing is written.
        /// </summary>
        public int Guardar(EstudioLaboratorio x, int usuarioId)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // The pet must exist. It must be active for a new study, but an existing study
                // (Id>0) may keep a pet deactivated since.
                if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM mascotas WHERE id=@MascotaId AND (activo=1 OR @Id>0)", x, tx) != 1)
                    throw new System.InvalidOperationException("Selecciona una mascota activa.");
                // The optional consultation must belong to the pet, and a cancelled one is
                // accepted only on updates.
                if (x.ConsultaId != null && c.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM consultas WHERE id=@ConsultaId AND mascota_id=@MascotaId AND (estado<>'cancelada' OR @Id>0)", x, tx) != 1)
                    throw new System.InvalidOperationException("La consulta no pertenece a esta mascota o está cancelada.");
                int id = x.Id;
                if (id == 0)
                {
                    const string ins =
                        "INSERT INTO lab_estudios (mascota_id,consulta_id,nombre,laboratorio,muestra,veterinario,motivo,resultado,interpretacion,observaciones,estado,fecha_solicitud,fecha_muestra,fecha_resultado,revision,creado_por,actualizado_por) " +
                        "VALUES (@MascotaId,@ConsultaId,@Nombre,@Laboratorio,@Muestra,@Veterinario,@Motivo,@Resultado,@Interpretacion,@Observaciones,@Estado,@FechaSolicitud,@FechaMuestra,@FechaResultado,1,@usuarioId,@usuarioId); SELECT last_insert_rowid();";
                    id = c.ExecuteScalar<int>(ins, Datos(x, usuarioId), tx);
                }
                else
                {
                    // Reads the current row inside the transaction, so the rules below check
                    // stored data, not what the caller loaded.
                    var actual = c.QuerySingleOrDefault<EstudioLaboratorio>("SELECT * FROM lab_estudios WHERE id=@Id", x, tx);
                    if (actual == null) throw new System.InvalidOperationException("El estudio ya no existe.");
                    if (actual.Estado == "cancelado") throw new System.InvalidOperationException("Un estudio cancelado se conserva como antecedente y no se modifica.");
                    if (actual.MascotaId != x.MascotaId || actual.ConsultaId != x.ConsultaId)
                        throw new System.InvalidOperationException("No se puede cambiar el paciente ni la consulta de un estudio guardado.");
                    // A completed study can still be corrected, but only while its estado stays
                    // completado.
                    if (actual.Estado == "completado" && x.Estado != "completado")
                        throw new System.InvalidOperationException("Un resultado completado solo puede rectificarse conservando su estado.");
                    const string upd =
                        "UPDATE lab_estudios SET nombre=@Nombre,laboratorio=@Laboratorio,muestra=@Muestra,veterinario=@Veterinario,motivo=@Motivo,resultado=@Resultado,interpretacion=@Interpretacion,observaciones=@Observaciones,estado=@Estado,fecha_muestra=@FechaMuestra,fecha_resultado=@FechaResultado,revision=revision+1,actualizado_por=@usuarioId WHERE id=@Id AND revision=@Revision";
                    // Optimistic concurrency: two users open revision 3, and the first save makes
                    // it 4. The second save's WHERE revision=3 then matches no row, so it throws.
                    if (c.Execute(upd, Datos(x, usuarioId), tx) != 1)
                        throw new System.InvalidOperationException("Otra persona modificó el estudio. Ciérralo y vuelve a abrirlo antes de guardar.");
                }
                // Child rows are replaced wholesale from x. x must therefore carry the complete
                // parameter and attachment lists, attachments included with their contenido.
                c.Execute("DELETE FROM lab_resultados WHERE estudio_id=@id; DELETE FROM lab_adjuntos WHERE estudio_id=@id", new { id }, tx);
                // posicion restarts at 0 on each save, which is the order Obtener reads parameters
                // back in.
                int posicion = 0;
                foreach (var parametro in x.Parametros)
                    c.Execute("INSERT INTO lab_resultados(estudio_id,posicion,parametro,valor,unidad,referencia) VALUES(@id,@posicion,@Parametro,@Valor,@Unidad,@Referencia)",
                        new { id, posicion = posicion++, parametro.Parametro, parametro.Valor, parametro.Unidad, parametro.Referencia }, tx);
                foreach (var adjunto in x.Adjuntos)
                    c.Execute("INSERT INTO lab_adjuntos(estudio_id,nombre,contenido) VALUES(@id,@Nombre,@Contenido)", new { id, adjunto.Nombre, adjunto.Contenido }, tx);
                // The version row takes the revision now stored: 1 after an insert, or the
                // incremented value after an update.
                c.Execute("INSERT INTO lab_versiones(estudio_id,revision,usuario_id,fecha,contenido) VALUES(@id,(SELECT revision FROM lab_estudios WHERE id=@id),@usuarioId,@fecha,@contenido)",
                    new { id, usuarioId, fecha = System.DateTime.Now, contenido = Serializar(x) }, tx);
                c.Execute("INSERT INTO auditoria(usuario_id,accion,entidad,entidad_id,detalle,fecha) VALUES(@usuarioId,'laboratorio.guardar','lab_estudios',@id,@detalle,@fecha)",
                    new { usuarioId, id = id.ToString(), detalle = x.Nombre + " · " + EstadosLaboratorio.Nombre(x.Estado), fecha = System.DateTime.Now }, tx);
                tx.Commit();
                return id;
            }
        }

        private static object Datos(EstudioLaboratorio x, int usuarioId)
        {
            return new
            {
                x.Id, x.MascotaId, x.ConsultaId, x.Nombre, x.Laboratorio, x.Muestra, x.Veterinario,
                x.Motivo, x.Resultado, x.Interpretacion, x.Observaciones, x.Estado, x.FechaSolicitud,
                x.FechaMuestra, x.FechaResultado, x.Revision, usuarioId
            };
        }

        /// <summary>
        /// Builds the snapshot as length, colon, value for each field and then for each parameter's
        /// four values, with null written as empty. For example, Hemograma becomes 9:Hemograma, so
        /// values containing colons stay unambiguous. Attachments are written as their name plus
        /// the Base64 SHA-256 of their bytes.
        /// </summary>
        private static string Serializar(EstudioLaboratorio x)
        {
            var b = new StringBuilder();
            var campos = new[] { x.Nombre, x.Laboratorio, x.Muestra, x.Veterinario, x.Motivo, x.Resultado,
                x.Interpretacion, x.Observaciones, x.Estado, x.FechaMuestra?.ToString("O"), x.FechaResultado?.ToString("O") };
            foreach (var item in campos.Concat(x.Parametros.SelectMany(p => new[] { p.Parametro, p.Valor, p.Unidad, p.Referencia })))
            { string v = item ?? ""; b.Append(v.Length).Append(':').Append(v); }
            foreach (var adjunto in x.Adjuntos)
                using (var sha = SHA256.Create()) b.Append("\nAdjunto:").Append(adjunto.Nombre).Append(':').Append(System.Convert.ToBase64String(sha.ComputeHash(adjunto.Contenido)));
            return b.ToString();
        }
    }
}
