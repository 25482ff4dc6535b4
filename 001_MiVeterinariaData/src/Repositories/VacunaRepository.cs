using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    public class VacunaRepository : RepositoryBase, IVacunaRepository
    {
        public VacunaRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<Vacuna> ListarPorMascota(int mascotaId)
        {
            using (IDbConnection c = Open())
                return c.Query<Vacuna>("SELECT * FROM vacunas WHERE mascota_id=@mascotaId ORDER BY fecha_aplicacion DESC, id DESC", new { mascotaId }).AsList();
        }

        /// <summary>
        /// fecha_registro, uid and sync_pendiente are set here, as the pet and consultation
        /// repositories do, so the shared record can send and later mark the row.
        /// </summary>
        public int Crear(Vacuna x)
        {
            using (IDbConnection c = Open())
                return c.ExecuteScalar<int>(@"INSERT INTO vacunas (mascota_id, tipo, nombre, fecha_aplicacion, proxima_dosis, veterinario, lote, nota, fecha_registro, uid, sync_pendiente)
                    VALUES (@MascotaId, @Tipo, @Nombre, @FechaAplicacion, @ProximaDosis, @Veterinario, @Lote, @Nota, @Fecha, @Uid, 1);
                    SELECT last_insert_rowid();",
                    new { x.MascotaId, x.Tipo, x.Nombre, x.FechaAplicacion, x.ProximaDosis, x.Veterinario, x.Lote, x.Nota, Fecha = DateTime.Now, Uid = Guid.NewGuid().ToString("N") });
        }

        public void Eliminar(int id)
        {
            using (IDbConnection c = Open()) c.Execute("DELETE FROM vacunas WHERE id=@id", new { id });
        }

        /// <summary>
        /// Applications with a next dose, for active pets, with the pet's and owner's names. An
        /// application replaced by a later one of the same name for the same pet is left out.
        /// </summary>
        public IEnumerable<Vacuna> ListarPendientes()
        {
            using (IDbConnection c = Open())
                return c.Query<Vacuna>(@"SELECT v.*, m.nombre AS mascota_nombre, cl.nombre AS cliente_nombre
                    FROM vacunas v JOIN mascotas m ON m.id=v.mascota_id LEFT JOIN clientes cl ON cl.id=m.cliente_id
                    WHERE v.proxima_dosis IS NOT NULL AND m.activo=1
                      AND NOT EXISTS (SELECT 1 FROM vacunas n WHERE n.mascota_id=v.mascota_id AND n.tipo=v.tipo
                          AND lower(n.nombre)=lower(v.nombre) AND (n.fecha_aplicacion>v.fecha_aplicacion OR (n.fecha_aplicacion=v.fecha_aplicacion AND n.id>v.id)))
                    ORDER BY v.proxima_dosis").AsList();
        }
    }
}
