/*
 * Keeps transfers between branches, and their item lines, in local SQL tables through Dapper, and
 * tracks which rows still need pushing and which stock effects have been applied. Locally created
 * transfers go in with sync_pendiente=1, and MarcarPushed clears that flag. Rows from the remote
 * side arrive through UpsertRemoto, which either updates an existing uid or inserts it together
 * with its items. Every read that returns transfers also loads their items, with one extra query
 * per transfer. A status change marks the row as pending again, so Pendientes returns it.
 */
using System.Collections.Generic;
using System.Globalization;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    /// <summary>Repositorio local de traspasos entre sucursales.</summary>
    public class TraspasoRepository : RepositoryBase, ITraspasoRepository
    {
        /// <summary>
        /// The fragment ends in "FROM traspasos " with a trailing space, so callers put "SELECT "
        /// before it and append a WHERE or ORDER BY clause directly after it. The aliases map
        /// snake_case columns onto model properties.
        /// </summary>
        private const string Cols = "uid, folio, origen_id AS OrigenId, origen_nombre AS OrigenNombre, destino_id AS DestinoId, destino_nombre AS DestinoNombre, fecha, estado, nota, es_mio_origen AS EsMioOrigen, version_remota AS VersionRemota FROM traspasos ";
        public TraspasoRepository(IDbConnectionFactory factory) : base(factory) { }

        public void CrearLocal(TraspasoLocal t)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // es_mio_origen and aplicado_salida both come from EsMioOrigen, so a transfer
                // created at its origin is recorded with its outgoing stock already applied. Entry
                // and restore flags start at 0, and version_remota starts at 0. Header and items
                // share tx, so if an item insert throws, disposing the uncommitted transaction
                // drops the header as well.
                c.Execute(@"INSERT INTO traspasos (uid, folio, origen_id, origen_nombre, destino_id, destino_nombre, fecha, estado, nota, es_mio_origen, sync_pendiente, aplicado_salida, aplicado_entrada, aplicado_restauro, version_remota)
VALUES (@Uid, @Folio, @OrigenId, @OrigenNombre, @DestinoId, @DestinoNombre, @Fecha, @Estado, @Nota, @Mio, 1, @Salida, 0, 0, 0)",
                    new { t.Uid, t.Folio, t.OrigenId, t.OrigenNombre, t.DestinoId, t.DestinoNombre, t.Fecha, t.Estado, t.Nota, Mio = t.EsMioOrigen ? 1 : 0, Salida = t.EsMioOrigen ? 1 : 0 }, tx);
                InsertarItems(c, tx, t);
                tx.Commit();
            }
        }

        private static void InsertarItems(System.Data.IDbConnection c, System.Data.IDbTransaction tx, TraspasoLocal t)
        {
            // A null Items list inserts nothing. Cantidad is stored as an invariant-culture
            // string, so 2.5 is written as "2.5" whatever the machine's culture.
            foreach (var it in (t.Items ?? new List<TraspasoItemLocal>()))
                c.Execute("INSERT OR REPLACE INTO traspaso_items (traspaso_uid, codigo, nombre, cantidad) VALUES (@u, @Codigo, @Nombre, @Cantidad)",
                    new { u = t.Uid, it.Codigo, it.Nombre, Cantidad = it.Cantidad.ToString(CultureInfo.InvariantCulture) }, tx);
        }

        private List<TraspasoItemLocal> ItemsDe(System.Data.IDbConnection c, string uid) => c.Query<TraspasoItemLocal>("SELECT codigo, nombre, cantidad FROM traspaso_items WHERE traspaso_uid=@uid", new { uid }).AsList();

        public List<TraspasoLocal> Listar(int limite)
        {
            // Rows come newest first. rowid breaks ties between equal fecha values, so the later
            // insert comes first. limite caps the number of headers, not the number of items.
            using (var c = Open()) { var tr = c.Query<TraspasoLocal>("SELECT " + Cols + "ORDER BY fecha DESC, rowid DESC LIMIT @limite", new { limite }).AsList();
                foreach (var t in tr) t.Items = ItemsDe(c, t.Uid);
                return tr; }
        }

        public TraspasoLocal ObtenerPorUid(string uid)
        {
            // When no uid matches, the method returns null and skips the item query.
            using (var c = Open()) { var t = c.QueryFirstOrDefault<TraspasoLocal>("SELECT " + Cols + "WHERE uid=@uid", new { uid }); if (t != null) t.Items = ItemsDe(c, uid); return t; }
        }

        public int ContarEntrantes()
        {
            // Counts incoming transfers, those whose origin is not this branch, that are still in
            // the 'enviado' state.
            using (var c = Open()) return c.ExecuteScalar<int>("SELECT COUNT(1) FROM traspasos WHERE es_mio_origen=0 AND estado='enviado'");
        }

        public List<TraspasoLocal> Pendientes()
        {
            using (var c = Open()) { var tr = c.Query<TraspasoLocal>("SELECT " + Cols + "WHERE sync_pendiente=1").AsList();
                foreach (var t in tr) t.Items = ItemsDe(c, t.Uid);
                return tr; }
        }

        public void MarcarPushed(string uid)
        {
            using (var c = Open()) c.Execute("UPDATE traspasos SET sync_pendiente=0 WHERE uid=@uid", new { uid });
        }

        public void UpsertRemoto(TraspasoLocal t)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // An existing row only gets its state, version and names refreshed. Folio, fecha,
                // nota, items and the local aplicado flags stay as stored. A new remote row is
                // inserted with sync_pendiente=0.
                var existe = c.ExecuteScalar<int>("SELECT COUNT(1) FROM traspasos WHERE uid=@u", new { u = t.Uid }, tx) > 0;
                if (existe)
                {
                    c.Execute("UPDATE traspasos SET estado=@Estado, version_remota=@VersionRemota, origen_nombre=@OrigenNombre, destino_nombre=@DestinoNombre WHERE uid=@Uid",
                        new { t.Estado, t.VersionRemota, t.OrigenNombre, t.DestinoNombre, t.Uid }, tx);
                }
                else
                {
                    c.Execute(@"INSERT INTO traspasos (uid, folio, origen_id, origen_nombre, destino_id, destino_nombre, fecha, estado, nota, es_mio_origen, sync_pendiente, aplicado_salida, aplicado_entrada, aplicado_restauro, version_remota)
VALUES (@Uid, @Folio, @OrigenId, @OrigenNombre, @DestinoId, @DestinoNombre, @Fecha, @Estado, @Nota, @Mio, 0, @Salida, 0, 0, @VersionRemota)",
                        new { t.Uid, t.Folio, t.OrigenId, t.OrigenNombre, t.DestinoId, t.DestinoNombre, t.Fecha, t.Estado, t.Nota, Mio = t.EsMioOrigen ? 1 : 0, Salida = t.EsMioOrigen ? 1 : 0, t.VersionRemota }, tx);
                    InsertarItems(c, tx, t);
                }
                tx.Commit();
            }
        }

        public void CambiarEstado(string uid, string estado)
        {
            // Setting sync_pendiente=1 makes Pendientes return the row again until MarcarPushed
            // clears it.
            using (var c = Open()) c.Execute("UPDATE traspasos SET estado=@estado, sync_pendiente=1 WHERE uid=@uid", new { uid, estado });
        }

        public void MarcarEntrada(string uid)
        {
            using (var c = Open()) c.Execute("UPDATE traspasos SET aplicado_entrada=1 WHERE uid=@uid", new { uid });
        }

        public void MarcarRestaurado(string uid)
        {
            using (var c = Open()) c.Execute("UPDATE traspasos SET aplicado_restauro=1 WHERE uid=@uid", new { uid });
        }

        public List<TraspasoLocal> ParaRestaurar()
        {
            // Selects transfers this branch sent that were rejected and have not been restored
            // yet. MarcarRestaurado sets aplicado_restauro=1, which drops a transfer from this
            // list.
            using (var c = Open()) { var tr = c.Query<TraspasoLocal>("SELECT " + Cols + "WHERE es_mio_origen=1 AND estado='rechazado' AND aplicado_restauro=0").AsList();
                foreach (var t in tr) t.Items = ItemsDe(c, t.Uid);
                return tr; }
        }
    }
}
