// Parte del servidor de nube de reemplazo (ver Program.cs): la cuenta del dueño (sus negocios y
// sucursales, el equipo principal de cada una y los permisos de un solo uso), con la sesión de
// dueño que da AccesoModulo, y los respaldos completos que sube la principal y que se devuelven
// para recuperar la sucursal.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Kodomo.Access.Backups;

namespace NubeLocal
{
    public sealed class CuentaModulo : IModulo
    {
        const string Prefijo = "/veterinaria-local-respaldos/api/v1/";
        readonly Servidor s;
        public CuentaModulo(Servidor s) { this.s = s; }

        /// <summary>Only its own routes; the rest of the prefix (inventario-sucursales/) is another module's.</summary>
        public Respuesta Atender(Peticion p)
        {
            if (!p.Ruta.StartsWith(Prefijo, StringComparison.Ordinal)) return null;
            var ruta = p.Metodo + " " + p.Ruta.Substring(Prefijo.Length);
            if (ruta == "PUT respaldos") return Equipo(p, Respaldo);
            if (ruta == "POST principal/informes") return Equipo(p, PruebaInformes);
            if (ruta != "GET negocios" && ruta != "POST equipos" && ruta != "POST autorizaciones" && ruta != "GET respaldos/ultimo") return null;
            var cuenta = AccesoModulo.Dueno(s, p.Token);
            if (cuenta == null) return Respuesta.Error(401, "Verifica de nuevo el correo del dueño.");
            Dictionary<string, object> d = null;
            if (p.Metodo == "POST")
                try { d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(p.Texto); }
                catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { }
            lock (s.Almacen.Candado)
            {
                var e = Cuentas.Leer(s);
                if (ruta == "GET negocios")
                    return Respuesta.Json(new
                    {
                        accountId = cuenta.Id,
                        businesses = e.Negocios.Where(n => n.CuentaId == cuenta.Id).Select(n => new
                        {
                            id = n.Id, name = n.Nombre,
                            branches = e.Sucursales.Where(x => x.NegocioId == n.Id).Select(x => new { id = x.Id, name = x.Nombre, hasPrimary = !string.IsNullOrEmpty(x.DispositivoId), lastBackupUtc = x.UltimoRespaldoUtc, databaseId = x.BaseId })
                        })
                    });
                if (ruta == "POST equipos") return Vincular(e, cuenta, d);
                var suc = e.Sucursales.FirstOrDefault(x => x.Id == (ruta == "GET respaldos/ultimo" ? p.Param("branchId") : AccesoModulo.Texto(d, "branchId")) && e.Negocios.Any(n => n.Id == x.NegocioId && n.CuentaId == cuenta.Id));
                if (suc == null) return Respuesta.Error(404, "Esa sucursal no es de tu cuenta.");
                if (ruta == "GET respaldos/ultimo")
                {
                    var ultimo = Directory.GetFiles(Carpeta(suc.Id), "*.zip").OrderBy(f => f, StringComparer.Ordinal).LastOrDefault();
                    return ultimo == null ? Respuesta.Error(404, "Esta sucursal todavía no tiene respaldos en la nube.") : Respuesta.Bytes(File.ReadAllBytes(ultimo), 200, "application/zip");
                }
                var servicio = AccesoModulo.Texto(d, "service");
                if (servicio != "traspasos") return Respuesta.Error(400, "Ese servicio no existe.");
                var permiso = new AutorizacionNube { Token = AccesoModulo.Hex(AccesoModulo.Aleatorio(32)), CuentaId = cuenta.Id, SucursalId = suc.Id, Servicio = servicio, VenceUtc = DateTime.UtcNow.AddMinutes(10).ToString("o") };
                e.Autorizaciones.Add(permiso);
                Cuentas.Guardar(s, e);
                return Respuesta.Json(new { service = servicio, branchId = suc.Id, token = permiso.Token, expiresUtc = permiso.VenceUtc });
            }
        }

        /// <summary>
        /// Creates the business and/or branch, or picks an existing branch (whose database must be
        /// the same), and registers the caller as its primary with a fresh token and the next
        /// generation, so the previous primary stops being accepted.
        /// </summary>
        Respuesta Vincular(EstadoCuentas e, CuentaNube cuenta, Dictionary<string, object> d)
        {
            string proposito = AccesoModulo.Texto(d, "purpose"), baseId = AccesoModulo.Texto(d, "databaseId"), maquina = AccesoModulo.Texto(d, "machine");
            string negocioNombre = (AccesoModulo.Texto(d, "businessName") ?? "").Trim(), sucursalNombre = (AccesoModulo.Texto(d, "branchName") ?? "").Trim();
            if (string.IsNullOrEmpty(baseId) || proposito != "existing" && proposito != "new-business" && proposito != "new-branch") return Respuesta.Error(400, "La solicitud de vinculación no es válida.");
            NegocioNube negocio;
            if (proposito == "new-business")
            {
                if (negocioNombre.Length == 0 || negocioNombre.Length > 150) return Respuesta.Error(400, "Escribe el nombre del negocio.");
                negocio = new NegocioNube { Id = Guid.NewGuid().ToString("N"), CuentaId = cuenta.Id, Nombre = negocioNombre };
                e.Negocios.Add(negocio);
            }
            else if ((negocio = e.Negocios.FirstOrDefault(n => n.Id == AccesoModulo.Texto(d, "businessId") && n.CuentaId == cuenta.Id)) == null)
                return Respuesta.Error(404, "Ese negocio no es de tu cuenta.");
            SucursalNube suc;
            if (proposito == "existing")
            {
                if ((suc = e.Sucursales.FirstOrDefault(x => x.Id == AccesoModulo.Texto(d, "branchId") && x.NegocioId == negocio.Id)) == null) return Respuesta.Error(404, "Esa sucursal no es de tu negocio.");
                if (!string.IsNullOrEmpty(suc.BaseId) && suc.BaseId != baseId) return Respuesta.Error(409, "Esta base de datos no es la de la sucursal. Recupera su respaldo en este equipo para continuar.");
            }
            else
            {
                if (sucursalNombre.Length == 0 || sucursalNombre.Length > 100) return Respuesta.Error(400, "Escribe el nombre de la sucursal.");
                if (e.Sucursales.Any(x => x.NegocioId == negocio.Id && string.Equals(x.Nombre, sucursalNombre, StringComparison.OrdinalIgnoreCase)))
                    return Respuesta.Error(409, "Ya existe una sucursal con ese nombre. Elige conectar la existente.");
                suc = new SucursalNube { Id = Guid.NewGuid().ToString("N"), NegocioId = negocio.Id, Nombre = sucursalNombre };
                e.Sucursales.Add(suc);
            }
            suc.BaseId = baseId;
            suc.Generacion++;
            suc.PruebaInformes = null;
            var equipo = new DispositivoNube { Id = Guid.NewGuid().ToString("N"), Token = AccesoModulo.Hex(AccesoModulo.Aleatorio(32)), SucursalId = suc.Id, Generacion = suc.Generacion, Maquina = maquina };
            suc.DispositivoId = equipo.Id;
            e.Dispositivos.Add(equipo);
            Cuentas.Guardar(s, e);
            return Respuesta.Json(new
            {
                accountId = cuenta.Id, deviceToken = equipo.Token, deviceId = equipo.Id,
                branch = new { id = suc.Id, businessId = negocio.Id, business = negocio.Nombre, name = suc.Nombre, databaseId = suc.BaseId, generation = suc.Generacion }
            });
        }

        /// <summary>Routes of the branch's current primary (device token): 410 once another machine replaced it.</summary>
        Respuesta Equipo(Peticion p, Func<Peticion, EstadoCuentas, SucursalNube, Respuesta> atender)
        {
            lock (s.Almacen.Candado)
            {
                SucursalNube suc;
                if (Cuentas.PorToken(s, p.Token, out suc) == null)
                    return !string.IsNullOrEmpty(p.Token) && Cuentas.Leer(s).Dispositivos.Any(x => x.Token == p.Token)
                        ? Respuesta.Error(410, "Otra computadora es ahora la principal de esta sucursal.")
                        : Respuesta.Error(401, "Este equipo no está vinculado a la cuenta de nube.");
                var e = Cuentas.Leer(s);
                return atender(p, e, e.Sucursales.First(x => x.Id == suc.Id));
            }
        }

        /// <summary>
        /// Keeps a full package of the caller's branch once it checks (files, sizes and SHA-256
        /// against its manifest; account, business, branch and database ids), and prunes the
        /// oldest beyond respaldos.conservar.
        /// </summary>
        Respuesta Respaldo(Peticion p, EstadoCuentas e, SucursalNube suc)
        {
            var carpeta = Carpeta(suc.Id);
            var nombre = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + AccesoModulo.Hex(AccesoModulo.Aleatorio(4));
            var temporal = Path.Combine(carpeta, nombre + ".subiendo");
            File.WriteAllBytes(temporal, p.Cuerpo ?? new byte[0]);
            try
            {
                BackupPackageManifest m;
                try { m = BackupArchive.Validate(temporal, null); }
                catch (InvalidDataException ex) { return Respuesta.Error(400, ex.Message); }
                var negocio = e.Negocios.First(n => n.Id == suc.NegocioId);
                if (m.LocalOnly || m.AccountId != negocio.CuentaId || m.BusinessId != negocio.Id || m.BranchId != suc.Id || m.DatabaseId != suc.BaseId)
                    return Respuesta.Error(409, "El respaldo no corresponde a esta sucursal.");
                var final = Path.Combine(carpeta, nombre + ".zip");
                File.Move(temporal, final);
                int conservar;
                if (!int.TryParse(s.Ajustes.Get("respaldos.conservar"), out conservar) || conservar < 1) conservar = 7;
                foreach (var viejo in Directory.GetFiles(carpeta, "*.zip").OrderByDescending(f => f, StringComparer.Ordinal).Skip(conservar)) File.Delete(viejo);
                suc.UltimoRespaldoUtc = DateTime.UtcNow.ToString("o");
                Cuentas.Guardar(s, e);
                return Respuesta.Json(new { id = nombre, sha256 = BackupArchive.Digest(final), bytes = new FileInfo(final).Length, confirmedUtc = suc.UltimoRespaldoUtc });
            }
            finally { if (File.Exists(temporal)) File.Delete(temporal); }
        }

        Respuesta PruebaInformes(Peticion p, EstadoCuentas e, SucursalNube suc)
        {
            Dictionary<string, object> d = null;
            try { d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(p.Texto); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { }
            var prueba = AccesoModulo.Texto(d, "proof");
            if (string.IsNullOrEmpty(prueba)) return Respuesta.Error(400, "Falta la prueba de la identidad de informes.");
            suc.PruebaInformes = prueba;
            Cuentas.Guardar(s, e);
            return Respuesta.Json(new { proof = prueba });
        }

        string Carpeta(string sucursalId) { var c = Path.Combine(s.Almacen.Archivos("respaldos"), sucursalId); Directory.CreateDirectory(c); return c; }
    }
}
