/*
 * Handles both directions of sharing pet records between branches. The three Pendientes methods
 * read local pets, consultations and vaccinations flagged sync_pendiente=1, identified by uid,
 * with children linked through their pet's uid. MarcarSincronizadas clears that flag for a list of
 * such uids. The Upsert methods store rows from other branches in the exp_remoto tables, keyed by
 * branch plus uid. BuscarMascotas, ConsultasDe, VacunasDe and ContarSucursales read those tables
 * back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    public class ExpedienteRemotoRepository : RepositoryBase, IExpedienteRemotoRepository
    {
        public ExpedienteRemotoRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<ExpMascotaLocal> MascotasPendientes()
        {
            // The client is a left join, so pets without an owner still appear with null owner
            // fields. Inactive pets are included, with activo carried along.
            const string sql = @"SELECT m.uid, m.nombre, m.especie, m.raza, m.sexo, m.fecha_nacimiento,
                m.peso, m.color, m.esterilizado, m.microchip,
                c.nombre AS DuenoNombre, c.telefono AS DuenoTelefono, m.foto AS FotoPath, m.activo
                FROM mascotas m LEFT JOIN clientes c ON c.id=m.cliente_id WHERE m.sync_pendiente=1";
            using (IDbConnection cn = Open()) return cn.Query<ExpMascotaLocal>(sql).AsList();
        }

        public List<ExpConsultaLocal> ConsultasPendientes()
        {
            // The inner join drops consultations whose pet row is missing. Fecha carries the
            // intake time.
            const string sql = @"SELECT o.uid, m.uid AS MascotaUid, o.folio, o.fecha_ingreso AS Fecha,
                o.motivo, o.diagnostico, o.tratamiento, o.peso, o.temperatura, o.veterinario
                FROM consultas o JOIN mascotas m ON m.id=o.mascota_id WHERE o.sync_pendiente=1";
            using (IDbConnection cn = Open()) return cn.Query<ExpConsultaLocal>(sql).AsList();
        }

        public List<ExpVacunaLocal> VacunasPendientes()
        {
            const string sql = @"SELECT v.uid, m.uid AS MascotaUid, v.tipo, v.nombre, v.fecha_aplicacion,
                v.proxima_dosis, v.veterinario, v.lote
                FROM vacunas v JOIN mascotas m ON m.id=v.mascota_id WHERE v.sync_pendiente=1";
            using (IDbConnection cn = Open()) return cn.Query<ExpVacunaLocal>(sql).AsList();
        }

        public void MarcarSincronizadas(string tabla, IEnumerable<string> uids)
        {
            // The table name is spliced into the SQL text rather than passed as a parameter, so
            // only these three names are accepted; any other returns silently.
            if (tabla != "mascotas" && tabla != "consultas" && tabla != "vacunas") return;
            // A null list is treated as empty, and an empty list returns without touching the
            // database. Dapper expands IN @uids into one parameter per element, so three uids
            // become three placeholders.
            var l = new List<string>(uids ?? new List<string>());
            if (l.Count == 0) return;
            using (IDbConnection cn = Open())
                cn.Execute("UPDATE " + tabla + " SET sync_pendiente=0 WHERE uid IN @uids", new { uids = l });
        }

        public void UpsertMascotas(IEnumerable<ExpMascotaRemota> filas)
        {
            // A null input does nothing. Otherwise all rows are written in one transaction and are
            // committed together.
            if (filas == null) return;
            using (IDbConnection cn = Open())
            using (IDbTransaction tr = cn.BeginTransaction())
            {
                foreach (var f in filas)
                {
                    // Rows without a branch or uid cannot be keyed, so they are skipped rather
                    // than rejected.
                    if (string.IsNullOrWhiteSpace(f.SucursalId) || string.IsNullOrWhiteSpace(f.Uid)) continue;
                    // On a repeated (sucursal_id, uid), every column is replaced by the incoming
                    // values, including version. Versions are not compared, so the last batch
                    // written wins.
                    const string sql = @"INSERT INTO exp_remoto_mascotas (sucursal_id, sucursal_nombre, uid,
                        nombre, especie, raza, sexo, fecha_nacimiento, peso, color, esterilizado, microchip,
                        dueno_nombre, dueno_telefono, foto_hash, activo, version)
                        VALUES (@SucursalId,@SucursalNombre,@Uid,@Nombre,@Especie,@Raza,@Sexo,@FechaNacimiento,
                        @Peso,@Color,@Esterilizado,@Microchip,@DuenoNombre,@DuenoTelefono,@FotoHash,@Activo,@Version)
                        ON CONFLICT(sucursal_id, uid) DO UPDATE SET sucursal_nombre=excluded.sucursal_nombre,
                        nombre=excluded.nombre, especie=excluded.especie, raza=excluded.raza, sexo=excluded.sexo,
                        fecha_nacimiento=excluded.fecha_nacimiento, peso=excluded.peso, color=excluded.color,
                        esterilizado=excluded.esterilizado, microchip=excluded.microchip, dueno_nombre=excluded.dueno_nombre,
                        dueno_telefono=excluded.dueno_telefono, foto_hash=excluded.foto_hash, activo=excluded.activo,
                        version=excluded.version";
                    // Booleans are stored as integers 1 and 0.
                    cn.Execute(sql, new { f.SucursalId, f.SucursalNombre, f.Uid, f.Nombre, f.Especie, f.Raza, f.Sexo,
                        f.FechaNacimiento, f.Peso, f.Color, Esterilizado = f.Esterilizado ? 1 : 0, f.Microchip,
                        f.DuenoNombre, f.DuenoTelefono, f.FotoHash, Activo = f.Activo ? 1 : 0, f.Version }, tr);
                }
                tr.Commit();
            }
        }

        public void UpsertConsultas(IEnumerable<ExpConsultaRemota> filas)
        {
            if (filas == null) return;
            using (IDbConnection cn = Open())
            using (IDbTransaction tr = cn.BeginTransaction())
            {
                foreach (var f in filas)
                {
                    // Same key rule as for pets: rows lacking a branch or uid are skipped.
                    if (string.IsNullOrWhiteSpace(f.SucursalId) || string.IsNullOrWhiteSpace(f.Uid)) continue;
                    const string sql = @"INSERT INTO exp_remoto_consultas (sucursal_id, sucursal_nombre, uid,
                        mascota_uid, folio, fecha, motivo, diagnostico, tratamiento, peso, temperatura, veterinario, version)
                        VALUES (@SucursalId,@SucursalNombre,@Uid,@MascotaUid,@Folio,@Fecha,@Motivo,@Diagnostico,
                        @Tratamiento,@Peso,@Temperatura,@Veterinario,@Version)
                        ON CONFLICT(sucursal_id, uid) DO UPDATE SET sucursal_nombre=excluded.sucursal_nombre,
                        mascota_uid=excluded.mascota_uid, folio=excluded.folio, fecha=excluded.fecha, motivo=excluded.motivo,
                        diagnostico=excluded.diagnostico, tratamiento=excluded.tratamiento, peso=excluded.peso,
                        temperatura=excluded.temperatura, veterinario=excluded.veterinario, version=excluded.version";
                    cn.Execute(sql, new { f.SucursalId, f.SucursalNombre, f.Uid, f.MascotaUid, f.Folio, f.Fecha,
                        f.Motivo, f.Diagnostico, f.Tratamiento, f.Peso, f.Temperatura, f.Veterinario, f.Version }, tr);
                }
                tr.Commit();
            }
        }

        public void UpsertVacunas(IEnumerable<ExpVacunaRemota> filas)
        {
            if (filas == null) return;
            using (IDbConnection cn = Open())
            using (IDbTransaction tr = cn.BeginTransaction())
            {
                foreach (var f in filas)
                {
                    // Same key rule as for pets: rows lacking a branch or uid are skipped.
                    if (string.IsNullOrWhiteSpace(f.SucursalId) || string.IsNullOrWhiteSpace(f.Uid)) continue;
                    const string sql = @"INSERT INTO exp_remoto_vacunas (sucursal_id, sucursal_nombre, uid,
                        mascota_uid, tipo, nombre, fecha_aplicacion, proxima_dosis, veterinario, lote, version)
                        VALUES (@SucursalId,@SucursalNombre,@Uid,@MascotaUid,@Tipo,@Nombre,@FechaAplicacion,
                        @ProximaDosis,@Veterinario,@Lote,@Version)
                        ON CONFLICT(sucursal_id, uid) DO UPDATE SET sucursal_nombre=excluded.sucursal_nombre,
                        mascota_uid=excluded.mascota_uid, tipo=excluded.tipo, nombre=excluded.nombre,
                        fecha_aplicacion=excluded.fecha_aplicacion, proxima_dosis=excluded.proxima_dosis,
                        veterinario=excluded.veterinario, lote=excluded.lote, version=excluded.version";
                    cn.Execute(sql, new { f.SucursalId, f.SucursalNombre, f.Uid, f.MascotaUid, f.Tipo, f.Nombre,
                        f.FechaAplicacion, f.ProximaDosis, f.Veterinario, f.Lote, f.Version }, tr);
                }
                tr.Commit();
            }
        }

        public List<ExpMascotaRemota> BuscarMascotas(string termino, int limite)
        {
            // The pattern is built from the untrimmed term, while @t uses the trimmed one. A null,
            // empty or blank term therefore lists every active pet up to limite. Any % or _ typed
            // by the user acts as a LIKE wildcard.
            string like = "%" + termino + "%";
            const string sql = @"SELECT sucursal_id, sucursal_nombre, uid, nombre, especie, raza, sexo,
                fecha_nacimiento, peso, color, esterilizado, microchip, dueno_nombre, dueno_telefono, foto_hash, activo, version
                FROM exp_remoto_mascotas WHERE activo=1 AND (@t='' OR nombre LIKE @like OR microchip LIKE @like OR dueno_nombre LIKE @like)
                ORDER BY nombre LIMIT @limite";
            using (IDbConnection cn = Open()) return cn.Query<ExpMascotaRemota>(sql, new { t = (termino ?? "").Trim(), like, limite }).AsList();
        }

        /// <summary>
        /// The branch and the pet uid are both required, because uids are only keyed as unique
        /// within a branch. Results come newest first.
        /// </summary>
        public List<ExpConsultaRemota> ConsultasDe(string sucursalId, string mascotaUid)
        {
            const string sql = @"SELECT sucursal_id, sucursal_nombre, uid, mascota_uid, folio, fecha, motivo,
                diagnostico, tratamiento, peso, temperatura, veterinario, version FROM exp_remoto_consultas
                WHERE sucursal_id=@sucursalId AND mascota_uid=@mascotaUid ORDER BY fecha DESC";
            using (IDbConnection cn = Open()) return cn.Query<ExpConsultaRemota>(sql, new { sucursalId, mascotaUid }).AsList();
        }

        public List<ExpVacunaRemota> VacunasDe(string sucursalId, string mascotaUid)
        {
            // Same lookup as ConsultasDe, ordered by application date, newest first.
            const string sql = @"SELECT sucursal_id, sucursal_nombre, uid, mascota_uid, tipo, nombre,
                fecha_aplicacion, proxima_dosis, veterinario, lote, version FROM exp_remoto_vacunas
                WHERE sucursal_id=@sucursalId AND mascota_uid=@mascotaUid ORDER BY fecha_aplicacion DESC";
            using (IDbConnection cn = Open()) return cn.Query<ExpVacunaRemota>(sql, new { sucursalId, mascotaUid }).AsList();
        }

        public int ContarSucursales()
        {
            // Counts only branches that have sent at least one pet. A branch that sent only
            // consultations or vaccinations is not counted.
            const string sql = "SELECT COUNT(DISTINCT sucursal_id) FROM exp_remoto_mascotas";
            using (IDbConnection cn = Open()) return cn.ExecuteScalar<int>(sql);
        }
    }
}
