// Parte del servidor de nube de reemplazo (ver Program.cs): existencias de las sucursales. La
// computadora principal de cada sucursal publica sus productos activos y las demás sucursales del
// mismo negocio los buscan por texto o por código exacto.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Kodomo.Access;
using Kodomo.Access.BranchStock;

namespace NubeLocal
{
    public sealed class ExistenciasModulo : IModulo
    {
        private const string Prefijo = "/veterinaria-local-respaldos/api/v1/inventario-sucursales/";
        /// <summary>Most rows one search returns.</summary>
        private const int Limite = 200;
        private readonly Servidor _s;

        public ExistenciasModulo(Servidor s) { _s = s; }

        public Respuesta Atender(Peticion p)
        {
            if (!p.Ruta.StartsWith(Prefijo, StringComparison.Ordinal)) return null;
            var ruta = p.Ruta.Substring(Prefijo.Length);
            if (p.Metodo != "POST" || ruta != "publish" && ruta != "search") return Respuesta.Error(404, "Ruta desconocida.");
            SucursalNube sucursal;
            if (Cuentas.PorToken(_s, p.Token, out sucursal) == null)
                return Respuesta.Error(401, "Este equipo ya no es la computadora principal de la sucursal. Vincúlalo desde Cuenta y servicios.");
            try { return ruta == "publish" ? Publicar(sucursal, WireJson.Decode<Publicacion>(p.Cuerpo)) : Buscar(sucursal, WireJson.Decode<StockQuery>(p.Cuerpo)); }
            catch (Exception x) when (x is SerializationException || x is FormatException) { return Respuesta.Error(400, "La solicitud de existencias no es válida."); }
        }

        /// <summary>Replaces everything the branch published before.</summary>
        private Respuesta Publicar(SucursalNube sucursal, Publicacion pub)
        {
            if (pub.BranchId != sucursal.Id || pub.Generation != sucursal.Generacion)
                return Respuesta.Error(409, "La publicación no corresponde a la sucursal de este equipo.");
            var filas = (pub.Rows ?? new List<StockSearchRow>()).Where(f => !string.IsNullOrWhiteSpace(f?.Code))
                .Select(f => new StockSearchRow { Code = f.Code.Trim(), Name = f.Name, Stock = f.Stock, Price = f.Price, UpdatedUtc = f.UpdatedUtc }).ToList();
            lock (_s.Almacen.Candado)
            {
                var e = _s.Almacen.Leer<EstadoExistencias>("existencias");
                e.Sucursales.RemoveAll(x => x.SucursalId == sucursal.Id);
                e.Sucursales.Add(new ExistenciasSucursal { SucursalId = sucursal.Id, PublicadoUtc = DateTime.UtcNow.ToString("o"), Filas = filas });
                _s.Almacen.Guardar("existencias", e);
            }
            return Respuesta.Json(new { published = filas.Count });
        }

        /// <summary>
        /// Other branches of the caller's business: the code equal to the text (exact), or the name
        /// or code containing it, ignoring case and accents.
        /// </summary>
        private Respuesta Buscar(SucursalNube propia, StockQuery q)
        {
            var texto = q.Text?.Trim();
            if (string.IsNullOrEmpty(texto) || texto.Length > 100) return Respuesta.Error(400, "Escribe el nombre, el código de barras o el SKU.");
            var cmp = CultureInfo.InvariantCulture.CompareInfo;
            Func<string, bool> contiene = v => v != null && cmp.IndexOf(v, texto, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
            var hermanas = Cuentas.Leer(_s).Sucursales.Where(x => x.NegocioId == propia.NegocioId && x.Id != propia.Id).ToDictionary(x => x.Id);
            var filas = _s.Almacen.Leer<EstadoExistencias>("existencias").Sucursales
                .Where(x => hermanas.ContainsKey(x.SucursalId))
                .SelectMany(x => x.Filas.Where(f => q.ExactCode ? string.Equals(f.Code, texto, StringComparison.OrdinalIgnoreCase) : contiene(f.Name) || contiene(f.Code))
                    .Select(f => new StockSearchRow { BranchId = x.SucursalId, BranchName = hermanas[x.SucursalId].Nombre, Code = f.Code, Name = f.Name, Stock = f.Stock, Price = f.Price, UpdatedUtc = f.UpdatedUtc }))
                .OrderBy(f => f.BranchName).ThenBy(f => f.Name).ToList();
            var reply = new StockSearchReply { Rows = filas.Take(Limite).ToList() };
            if (filas.Count > Limite) reply.Message = "Se muestran los primeros " + Limite + " resultados. Escribe más para afinar la búsqueda.";
            return Respuesta.Bytes(WireJson.Encode(reply));
        }

        [DataContract]
        private sealed class Publicacion
        {
            [DataMember(Name = "branchId")] public string BranchId { get; set; }
            [DataMember(Name = "generation")] public int Generation { get; set; }
            [DataMember(Name = "rows")] public List<StockSearchRow> Rows { get; set; }
        }
    }

    public sealed class EstadoExistencias { public List<ExistenciasSucursal> Sucursales { get; set; } = new List<ExistenciasSucursal>(); }

    /// <summary>Lo último que publicó una sucursal.</summary>
    public sealed class ExistenciasSucursal
    {
        public string SucursalId { get; set; }
        public string PublicadoUtc { get; set; }
        public List<StockSearchRow> Filas { get; set; } = new List<StockSearchRow>();
    }
}
