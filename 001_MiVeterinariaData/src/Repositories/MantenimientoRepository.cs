/*
 * Wipes the operational and catalog data from the local SQLite database, resets the folio counter
 * to 1, then compacts the file.
 */
using Dapper;
using MiVeterinaria.Core.Interfaces;

namespace MiVeterinaria.Data.Repositories
{
    /// <summary>Operaciones administrativas de mantenimiento.</summary>
    public class MantenimientoRepository : RepositoryBase, IMantenimientoRepository
    {
        public MantenimientoRepository(IDbConnectionFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Borra toda la información de operación y catálogos, y deja el folio consecutivo en 1.
        /// </summary>
        public void RestablecerAlPuntoInicial()
        {
            // Deleted in this order: child tables come before the tables they reference
            // (lab_versiones before lab_estudios, detalle_ventas before ventas, mascotas before
            // clientes). configuracion is not listed and keeps its rows.
            string[] tablas =
            {
                "inventario_remoto", "exp_remoto_mascotas", "exp_remoto_consultas", "exp_remoto_vacunas",
                "traspaso_items", "traspasos", "receta_medicamentos", "recetas",
                "lab_versiones", "lab_adjuntos", "lab_resultados", "lab_estudios",
                "citas", "vacunas", "detalle_consultas", "consultas", "mascotas",
                "detalle_ventas", "pagos_venta", "ventas", "inventario_movimientos",
                "movimientos_caja", "cortes_caja", "caja_sesiones", "recepciones_partidas", "recepciones_compartidas",
                "red_operaciones", "red_consultas_stock",
                "detalle_compras", "compras", "pendientes_detalle", "pendientes", "promociones",
                "productos", "categorias", "clientes", "proveedores", "auditoria"
            };
            // All the deletes and the folio reset commit together, or none of them do.
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                foreach (var tabla in tablas)
                    c.Execute("DELETE FROM " + tabla, transaction: tx);
                c.Execute("UPDATE configuracion SET valor = '1' WHERE clave = 'folio.consecutivo'", transaction: tx);
                tx.Commit();
            }
            // Compactar el archivo fuera de la transacción (SQLite no admite VACUUM dentro de una).
            using (var c = Open())
                c.Execute("VACUUM");
        }
    }
}
