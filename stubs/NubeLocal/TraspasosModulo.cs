// Parte del servidor de nube de reemplazo (ver Program.cs): traspasos entre las sucursales de un
// negocio. La principal de cada sucursal los habilita con el permiso de un solo uso que el dueño
// da desde su cuenta, y luego mantiene su contexto, envía sus operaciones y consulta el directorio.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Kodomo.Access.Transfers;

namespace NubeLocal
{
    public sealed class TraspasosModulo : IModulo
    {
        private const string Prefijo = "/veterinaria-local-traspasos/api/v1/";
        /// <summary>Same limit the client puts on a request body.</summary>
        private const int MaxCuerpo = 262144;
        private static readonly string[] Operaciones = { "dispatch", "receipts/reserve", "returns/reserve", "returns/cancel" };
        private readonly Servidor _s;

        public TraspasosModulo(Servidor s) { _s = s; }

        public Respuesta Atender(Peticion p)
        {
            if (!p.Ruta.StartsWith(Prefijo, StringComparison.Ordinal)) return null;
            var ruta = p.Ruta.Substring(Prefijo.Length);
            bool get = ruta == "directory";
            if (p.Metodo != (get ? "GET" : "POST") || !get && ruta != "enable" && ruta != "context" && ruta != "sync" && !Operaciones.Contains(ruta))
                return Error(404, "ruta", "Ruta de traspasos desconocida.");
            lock (_s.Almacen.Candado)
            {
                SucursalNube suc;
                var d = Cuentas.PorToken(_s, p.Token, out suc);
                if (d == null)
                    return !string.IsNullOrEmpty(p.Token) && Cuentas.Leer(_s).Dispositivos.Any(x => x.Token == p.Token)
                        ? Error(410, "reemplazado", "Otra computadora es ahora la principal de esta sucursal.")
                        : Error(401, "token", "Este equipo no está vinculado a la cuenta de nube.");
                var cuentas = Cuentas.Leer(_s);
                var estado = _s.Almacen.Leer<EstadoTraspasos>("traspasos");
                var propia = estado.Sucursales.FirstOrDefault(x => x.SucursalId == suc.Id);
                try
                {
                    if (get) return Respuesta.Bytes(TransfersJson.Encode(new TransferReply { Peers = Directorio(cuentas, estado, suc) }));
                    if (ruta == "enable") return Habilitar(cuentas, estado, d, suc, TransfersJson.Decode<TransferGrantRequest>(p.Cuerpo, MaxCuerpo));
                    if (propia == null) return Error(403, "no-habilitado", "Los traspasos de esta sucursal no están habilitados.");
                    if (ruta == "context")
                    {
                        var ctx = TransfersJson.Decode<TransferContextRequest>(p.Cuerpo, MaxCuerpo).Context;
                        return Otra(ctx, d, suc) ?? Respuesta.Bytes(TransfersJson.Encode(new TransferReply { Context = Contexto(cuentas, d, suc), Epoch = propia.Epoca }));
                    }
                    if (p.Encabezados["X-Transfers-Epoch"] != propia.Epoca)
                        return Error(409, "epoca", "La época de traspasos cambió. Sincroniza de nuevo.");
                    if (ruta == "sync")
                    {
                        var pide = TransfersJson.Decode<TransferContextRequest>(p.Cuerpo, MaxCuerpo);
                        var otra = Otra(pide.Context, d, suc);
                        if (otra != null) return otra;
                        var cursor = estado.Operaciones.Where(o => o.SucursalId == suc.Id).Select(o => o.Secuencia).DefaultIfEmpty(0).Max();
                        return Respuesta.Bytes(TransfersJson.Encode(new TransferReply { Context = Contexto(cuentas, d, suc), Epoch = propia.Epoca, Cursor = cursor, Peers = Directorio(cuentas, estado, suc) }));
                    }
                    return Guardar(estado, suc, ruta, p);
                }
                catch (Exception x) when (x is SerializationException || x is FormatException) { return Error(400, "solicitud", "La solicitud de traspasos no es válida."); }
            }
        }

        /// <summary>
        /// Uses up the owner's one-time permission for the service "traspasos" of this branch and
        /// opens a new epoch.
        /// </summary>
        private Respuesta Habilitar(EstadoCuentas cuentas, EstadoTraspasos estado, DispositivoNube d, SucursalNube suc, TransferGrantRequest g)
        {
            var otra = Otra(g.Context, d, suc);
            if (otra != null) return otra;
            var negocio = cuentas.Negocios.FirstOrDefault(x => x.Id == suc.NegocioId);
            var cuenta = cuentas.Cuentas.FirstOrDefault(x => x.Id == negocio?.CuentaId);
            var permiso = cuentas.Autorizaciones.FirstOrDefault(a => !string.IsNullOrEmpty(g.Authority) && a.Token == g.Authority && a.Servicio == "traspasos" && a.SucursalId == suc.Id);
            DateTime vence;
            if (cuenta == null || permiso == null || permiso.CuentaId != cuenta.Id
                || !string.Equals((g.Owner ?? "").Trim(), cuenta.Correo, StringComparison.OrdinalIgnoreCase)
                || !DateTime.TryParse(permiso.VenceUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out vence) || vence.ToUniversalTime() < DateTime.UtcNow)
                return Error(403, "autorizacion", "La autorización del dueño no es válida, venció o ya se usó. Verifica de nuevo la cuenta.");
            cuentas.Autorizaciones.Remove(permiso);
            Cuentas.Guardar(_s, cuentas);
            estado.Sucursales.RemoveAll(x => x.SucursalId == suc.Id);
            var propia = new TraspasosSucursal { SucursalId = suc.Id, Epoca = Guid.NewGuid().ToString("N"), HabilitadoUtc = DateTime.UtcNow.ToString("o") };
            estado.Sucursales.Add(propia);
            _s.Almacen.Guardar("traspasos", estado);
            return Respuesta.Bytes(TransfersJson.Encode(new TransferReply { Context = Contexto(cuentas, d, suc), Epoch = propia.Epoca }));
        }

        /// <summary>Keeps an operation of the outbox once (same operation id, same answer) with the next server sequence.</summary>
        private Respuesta Guardar(EstadoTraspasos estado, SucursalNube suc, string ruta, Peticion p)
        {
            string id;
            if (ruta == "dispatch") id = TransfersJson.Decode<TransferDispatchRequest>(p.Cuerpo, MaxCuerpo).OperationId;
            else if (ruta == "receipts/reserve") id = TransfersJson.Decode<TransferReceiptRequest>(p.Cuerpo, MaxCuerpo).OperationId;
            else id = TransfersJson.Decode<TransferReturnRequest>(p.Cuerpo, MaxCuerpo).OperationId;
            if (string.IsNullOrWhiteSpace(id)) return Error(400, "solicitud", "La operación no tiene identificador.");
            var op = estado.Operaciones.FirstOrDefault(o => o.Id == id);
            if (op != null && (op.SucursalId != suc.Id || op.Ruta != ruta || op.Cuerpo != p.Texto))
                return Error(409, "operacion", "La operación ya fue registrada con otros datos.");
            if (op == null)
            {
                op = new OperacionTraspaso { Id = id, SucursalId = suc.Id, Ruta = ruta, Cuerpo = p.Texto, Secuencia = estado.Operaciones.Select(o => o.Secuencia).DefaultIfEmpty(0).Max() + 1 };
                estado.Operaciones.Add(op);
                _s.Almacen.Guardar("traspasos", estado);
            }
            return Respuesta.Bytes(TransfersJson.Encode(new TransferReply { Cursor = op.Secuencia }));
        }

        /// <summary>A 409 "generacion" when the context the device sends is not the branch's current primary.</summary>
        private static Respuesta Otra(TransferContext ctx, DispositivoNube d, SucursalNube suc)
        {
            return ctx == null || ctx.BranchId != suc.Id || ctx.DeviceId != d.Id || ctx.Generation != suc.Generacion
                ? Error(409, "generacion", "Este equipo ya no corresponde a la principal actual de la sucursal.") : null;
        }

        private static TransferContext Contexto(EstadoCuentas cuentas, DispositivoNube d, SucursalNube suc)
        {
            var negocio = cuentas.Negocios.FirstOrDefault(x => x.Id == suc.NegocioId);
            return new TransferContext { AccountId = negocio?.CuentaId, BusinessId = suc.NegocioId, BusinessName = negocio?.Nombre, BranchId = suc.Id, BranchName = suc.Nombre, DatabaseId = suc.BaseId, DeviceId = d.Id, Generation = suc.Generacion };
        }

        /// <summary>Every branch of the caller's business.</summary>
        private List<TransferPeer> Directorio(EstadoCuentas cuentas, EstadoTraspasos estado, SucursalNube propia)
        {
            bool devoluciones = _s.Ajustes.Get("traspasos.devoluciones", "0") == "1";
            return cuentas.Sucursales.Where(x => x.NegocioId == propia.NegocioId).OrderBy(x => x.Nombre, StringComparer.CurrentCultureIgnoreCase).Select(x =>
            {
                bool habilitada = estado.Sucursales.Any(t => t.SucursalId == x.Id);
                return new TransferPeer
                {
                    BusinessId = x.NegocioId, BranchId = x.Id, Name = x.Nombre,
                    HasPrimary = cuentas.Dispositivos.Any(d => d.Id == x.DispositivoId && d.SucursalId == x.Id && d.Generacion == x.Generacion),
                    Enabled = habilitada, ReturnsSupported = habilitada && devoluciones,
                    LastCommunicationUtc = x.UltimaComunicacionUtc, LastBackupUtc = x.UltimoRespaldoUtc
                };
            }).ToList();
        }

        private static Respuesta Error(int estado, string codigo, string mensaje)
        {
            return Respuesta.Bytes(TransfersJson.Encode(new TransferReply { Code = codigo, Message = mensaje }), estado);
        }
    }

    public sealed class EstadoTraspasos
    {
        public List<TraspasosSucursal> Sucursales { get; set; } = new List<TraspasosSucursal>();
        public List<OperacionTraspaso> Operaciones { get; set; } = new List<OperacionTraspaso>();
    }

    /// <summary>A branch with transfers enabled; Epoca changes at every enable.</summary>
    public sealed class TraspasosSucursal
    {
        public string SucursalId { get; set; }
        public string Epoca { get; set; }
        public string HabilitadoUtc { get; set; }
    }

    public sealed class OperacionTraspaso
    {
        public string Id { get; set; }
        public string SucursalId { get; set; }
        public string Ruta { get; set; }
        public long Secuencia { get; set; }
        public string Cuerpo { get; set; }
    }
}
