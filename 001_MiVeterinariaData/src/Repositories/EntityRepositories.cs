/*
 * ConceptosVentaReporte turns each sale's detail lines into a multi-line text and stores it on the
 * matching sales summary. ConfiguracionRepository keeps string settings in the configuracion
 * table, keyed by clave. Its writes use an upsert, so saving an existing key replaces its value
 * instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    internal static class ConceptosVentaReporte
    {
        /// <summary>
        /// A single query fetches the lines of every completed sale in the range. Any summary with
        /// no matching lines, including sales outside the range or not completed, gets the
        /// placeholder text.
        /// </summary>
        public static void Cargar(IDbConnection connection, DateTime desde, DateTime hasta, System.Collections.Generic.IList<MiVeterinaria.Core.Dtos.VentaResumen> ventas)
        {
            if (ventas == null || ventas.Count == 0) return;
            var rows = connection.Query<Fila>(
                @"SELECT d.venta_id AS VentaId, d.descripcion AS Descripcion, CAST(d.cantidad AS REAL) AS Cantidad,
                  CAST(d.precio_unitario AS REAL) AS Precio, CAST(d.subtotal AS REAL) AS Importe
                  FROM detalle_ventas d JOIN ventas v ON v.id=d.venta_id
                  WHERE v.estado='completada' AND v.fecha BETWEEN @desde AND @hasta
                  ORDER BY d.venta_id,d.id", new { desde, hasta });
            // Groups the rows by sale and joins each group's lines with newlines, in detail-id
            // order from the ORDER BY.
            var index = System.Linq.Enumerable
                .GroupBy(rows, x => x.VentaId)
                .ToDictionary(g => g.Key, g => string.Join("\n", System.Linq.Enumerable.Select(g, Texto)));
            foreach (var venta in ventas)
            {
                string texto;
                venta.Conceptos = index.TryGetValue(venta.Id, out texto) ? texto : "Sin conceptos registrados";
            }
        }

        /// <summary>
        /// The quantity drops trailing zeros (1.5 prints as "1.5"). Separators follow the current
        /// culture, so in en-US quantity 2, "Vacuna", price 150 and amount 300 give "2 × Vacuna ·
        /// 150.00 = 300.00".
        /// </summary>
        private static string Texto(Fila fila)
        {
            var desc = string.IsNullOrWhiteSpace(fila.Descripcion) ? "Concepto sin descripción registrada" : fila.Descripcion;
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0.###} × {1} · {2:N2} = {3:N2}",
                fila.Cantidad, desc, fila.Precio, fila.Importe);
        }

        private sealed class Fila
        {
            public int VentaId { get; set; }
            public string Descripcion { get; set; }
            public decimal Cantidad { get; set; }
            public decimal Precio { get; set; }
            public decimal Importe { get; set; }
        }
    }

    public class ConfiguracionRepository : RepositoryBase, IConfiguracionRepository
    {
        public ConfiguracionRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Yields null when the key is absent.
        /// </summary>
        public string Obtener(string clave)
        {
            using (var c = Open())
                return c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave = @clave", new { clave });
        }

        /// <summary>
        /// A later row with the same clave would overwrite an earlier one.
        /// </summary>
        public Dictionary<string, string> ObtenerTodos()
        {
            var result = new Dictionary<string, string>();
            using (var c = Open())
                foreach (var item in c.Query<ConfiguracionItem>("SELECT clave, valor FROM configuracion"))
                    result[item.Clave] = item.Valor;
            return result;
        }

        /// <summary>
        /// The ON CONFLICT upsert needs a unique constraint on clave to act as the conflict target.
        /// </summary>
        public void Guardar(string clave, string valor)
        {
            using (var c = Open())
                c.Execute(
                    @"INSERT INTO configuracion (clave, valor) VALUES (@clave, @valor)
                      ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor",
                    new { clave, valor });
        }

        /// <summary>
        /// All keys are written in one transaction, so either every value is saved or, if one
        /// fails, none are.
        /// </summary>
        public void GuardarVarios(IDictionary<string, string> valores)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                foreach (var kv in valores)
                    c.Execute(
                        @"INSERT INTO configuracion (clave, valor) VALUES (@clave, @valor)
                          ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor",
                        new { clave = kv.Key, valor = kv.Value }, tx);
                tx.Commit();
            }
        }
    }
}
