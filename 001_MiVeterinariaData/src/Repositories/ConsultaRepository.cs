/*
 * Stores consultation orders and their service lines, and moves them through the queue states.
 * Crear writes the header and its details in one transaction. Readers share SqlBase, which adds
 * pet, client and user names. CambiarEstado and Cancelar succeed only when the row still has the
 * state the caller last saw and has no sale attached; otherwise they throw. Crear and
 * GuardarExpediente set sync_pendiente=1, which is the flag
 * ExpedienteRemotoRepository.ConsultasPendientes selects on.
 */
using System;
using System.Collections.Generic;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;
namespace MiVeterinaria.Data.Repositories
{
    /// <summary>Órdenes/consultas del consultorio y cola operativa (espera → en proceso → lista).</summary>
    public class ConsultaRepository : RepositoryBase, IConsultaRepository
    {
        /// <summary>
        /// Every read appends its own WHERE to this query. Pets and users are inner joins, so an
        /// order whose pet or user row is missing is not returned. The client is a left join, so
        /// cliente_nombre is null when there is none. The description joins species and breed with
        /// a space and trims it, so 'Perro' with no breed gives 'Perro' without a trailing space.
        /// </summary>
        private const string SqlBase = @"SELECT o.id, o.folio, o.mascota_id, o.cliente_id, o.usuario_id,
o.caja_sesion_id, o.venta_id, o.fecha_ingreso, o.fecha_inicio, o.fecha_lista, o.fecha_entrega, o.estado,
o.veterinario, o.observaciones, o.motivo,
o.peso,o.temperatura,o.sintomas,o.diagnostico,o.tratamiento,
o.subtotal, o.impuesto, o.total,
m.nombre AS mascota_nombre, TRIM(COALESCE(m.especie,'') || ' ' || COALESCE(m.raza,'')) AS mascota_descripcion,
c.nombre AS cliente_nombre, u.nombre AS usuario_nombre
FROM consultas o
JOIN mascotas m ON m.id=o.mascota_id
LEFT JOIN clientes c ON c.id=o.cliente_id
JOIN usuarios u ON u.id=o.usuario_id";

        public ConsultaRepository(IDbConnectionFactory factory) : base(factory) { }

        public int Crear(Consulta orden)
        {
            using (var cn = Open())
            using (var tr = cn.BeginTransaction())
            {
                // The final folio depends on the row id, which exists only after the insert, so
                // the row first gets a placeholder that differs on every call.
                var tmp = "TMP-" + Guid.NewGuid().ToString("N");
                var ahora = DateTime.Now;
                int id = cn.ExecuteScalar<int>(@"INSERT INTO consultas (folio, mascota_id, cliente_id, usuario_id, fecha_ingreso, estado, veterinario, observaciones, motivo, subtotal, impuesto, total, uid, sync_pendiente) VALUES (@temporal, @MascotaId, @ClienteId, @UsuarioId, @ahora, 'espera', @Veterinario, @Observaciones, @Motivo, @Subtotal, @Impuesto, @Total, @uid, 1); SELECT last_insert_rowid();",
                    new { temporal = tmp, orden.MascotaId, orden.ClienteId, orden.UsuarioId,
                        ahora, orden.Veterinario, orden.Observaciones, orden.Motivo,
                        orden.Subtotal, orden.Impuesto, orden.Total, uid = System.Guid.NewGuid().ToString("N") }, tr);
                // D6 pads the id to six digits, so id 42 becomes CONS-000042; ids above 999999
                // simply get more digits.
                var folio = "CONS-" + id.ToString("D6");
                cn.Execute("UPDATE consultas SET folio=@folio WHERE id=@id", new { folio, id }, tr);
                // A null Detalles throws here, before Commit, so the header insert is not kept
                // either.
                foreach (var d in orden.Detalles)
                {
                    cn.Execute(@"INSERT INTO detalle_consultas (orden_id, servicio_id, servicio_nombre, precio, cantidad)
VALUES (@id, @ServicioId, @ServicioNombre, @Precio, @Cantidad)",
                        new { id, d.ServicioId, d.ServicioNombre, d.Precio, d.Cantidad }, tr);
                }
                tr.Commit();
                // The caller's object is updated only after the commit succeeds.
                orden.Id = id; orden.Folio = folio; orden.FechaIngreso = ahora; orden.Estado = "espera";
                return id;
            }
        }

        public Consulta ObtenerPorId(int id)
        {
            using (var cn = Open())
            {
                // Returns null when the id does not exist; otherwise the lines are loaded on the
                // same connection in insertion (id) order.
                var head = cn.QueryFirstOrDefault<Consulta>(SqlBase + " WHERE o.id=@id", new { id });
                if (head == null) return null;
                head.Detalles = cn.Query<DetalleConsulta>(@"SELECT id, orden_id, servicio_id, servicio_nombre, precio, cantidad FROM detalle_consultas WHERE orden_id=@id ORDER BY id", new { id }).AsList();
                return head;
            }
        }

        /// <summary>
        /// A null or empty estado means all states. Both dates are inclusive. Results are sorted
        /// with ready orders first, then in progress, then waiting, then any other state, newest
        /// first within each, and capped at 500 rows.
        /// </summary>
        public List<Consulta> Listar(string estado, DateTime desde, DateTime hasta)
        {
            using (var cn = Open())
                return cn.Query<Consulta>(SqlBase + @" WHERE o.fecha_ingreso>=@desde AND o.fecha_ingreso<=@hasta AND (@estado='' OR o.estado=@estado)
ORDER BY CASE o.estado WHEN 'lista' THEN 1 WHEN 'en_proceso' THEN 2 WHEN 'espera' THEN 3 ELSE 4 END, o.fecha_ingreso DESC
LIMIT 500",
                    new { estado = estado ?? "", desde, hasta }).AsList();
        }

        public List<Consulta> ListarPorMascota(int mascotaId)
        {
            using (var cn = Open())
                return cn.Query<Consulta>(SqlBase + " WHERE o.mascota_id=@mascotaId ORDER BY o.fecha_ingreso DESC LIMIT 500", new { mascotaId }).AsList();
        }

        /// <summary>
        /// Only the timestamp matching the new state is set. For example, espera→en_proceso writes
        /// fecha_inicio and keeps fecha_lista. Any other target state leaves both untouched.
        /// </summary>
        public void CambiarEstado(int id, string estadoEsperado, string estadoNuevo, DateTime fecha)
        {
            using (var cn = Open())
            {
                int n = cn.Execute(
                    @"UPDATE consultas SET estado=@estadoNuevo,
 fecha_inicio=CASE WHEN @estadoNuevo='en_proceso' THEN @fecha ELSE fecha_inicio END,
 fecha_lista=CASE WHEN @estadoNuevo='lista' THEN @fecha ELSE fecha_lista END
WHERE id=@id AND estado=@estadoEsperado AND venta_id IS NULL",
                    new { id, estadoEsperado, estadoNuevo, fecha });
                // Zero rows means the state no longer matched, a sale is linked, or the id does
                // not exist.
                if (n != 1) throw new System.InvalidOperationException("La orden cambió en otra ventana. Actualice la lista e inténtelo de nuevo.");
            }
        }

        /// <summary>
        /// Overwrites the clinical fields whatever the order's state. An unknown Id updates nothing
        /// and raises no error.
        /// </summary>
        public void GuardarExpediente(Consulta o)
        {
            using (var cn = Open())
                cn.Execute(@"UPDATE consultas SET veterinario=@Veterinario, observaciones=@Observaciones, motivo=@Motivo,
 peso=@Peso, temperatura=@Temperatura, sintomas=@Sintomas, diagnostico=@Diagnostico, tratamiento=@Tratamiento, sync_pendiente=1 WHERE id=@Id",
                    new { o.Veterinario, o.Observaciones, o.Motivo, o.Peso, o.Temperatura, o.Sintomas, o.Diagnostico, o.Tratamiento, o.Id });
        }

        public void Cancelar(int id, string estadoEsperado, DateTime fecha)
        {
            using (var cn = Open())
            {
                // Cancelling records its time in fecha_entrega, under the same expected-state and
                // no-sale guard as CambiarEstado.
                int n = cn.Execute("UPDATE consultas SET estado='cancelada', fecha_entrega=@fecha WHERE id=@id AND estado=@estadoEsperado AND venta_id IS NULL", new { id, estadoEsperado, fecha });
                if (n != 1) throw new System.InvalidOperationException("La orden ya fue cobrada, cancelada o cambió de estado.");
            }
        }
    }
}
