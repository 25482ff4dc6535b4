/*
 * Guards a shared goods-receiving workflow with permission checks and forwards each change to a
 * repository built from the connection factory. Reads require compras.administrar through
 * ComprobarPermiso. Every write builds an OperacionRed, and building it runs the same check,
 * records the user, machine name and a fresh id, and carries a hash of the call's arguments. Users
 * and permissions are reloaded from UsuarioService and AuthService on every check, so a
 * deactivated user or one whose permissions were removed is blocked even with an open session.
 */
using System;
using System.Collections.Generic;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using Kodomo.Access;

namespace MiVeterinaria.Services
{
    public sealed class RecepcionCompartidaService
    {
        private readonly RecepcionCompartidaRepository repo;
        private readonly AppSession session;
        private readonly AuthService auth;
        private readonly UsuarioService usuarios;
        public RecepcionCompartidaService(IDbConnectionFactory factory, AppSession session, AuthService auth, UsuarioService usuarios)
        { repo = new RecepcionCompartidaRepository(factory); this.session = session; this.auth = auth; this.usuarios = usuarios; }
        public void ComprobarPermiso()
        {
            Exigir("compras.administrar", "Tu usuario no tiene permiso para recibir mercancía.");
        }

        /// <summary>
        /// True only for a logged-in user who is still active in storage and holds
        /// compras.productos.capturar or productos.administrar. ComprobarAlta also demands
        /// compras.administrar.
        /// </summary>
        public bool PuedeDarAlta()
        {
            var id = session.UsuarioActual?.Id;
            return id.HasValue && usuarios.ObtenerPorId(id.Value)?.Activo == true && (auth.ObtenerPermisos(id.Value).Contains("compras.productos.capturar") || auth.ObtenerPermisos(id.Value).Contains("productos.administrar"));
        }

        public void ComprobarAlta()
        {
            ComprobarPermiso();
            if (!PuedeDarAlta()) throw new InvalidOperationException("Tu usuario no tiene permiso para dar de alta productos desde recepción.");
        }
        public RecepcionCompartida Abrir(int proveedorId, string folio)
        {
            ComprobarPermiso();
            // The id returned by the repository's Abrir is reloaded at once, so the caller
            // receives the record rather than the id.
            return repo.Obtener(repo.Abrir(proveedorId, folio));
        }
        public List<RecepcionCompartida> Pendientes()
        {
            ComprobarPermiso();
            return repo.Pendientes();
        }
        public RecepcionCompartida Obtener(int id)
        {
            ComprobarPermiso();
            return repo.Obtener(id);
        }
        public int Escanear(int id, string codigo)
        {
            // There is no explicit ComprobarPermiso here: Operacion is evaluated before the
            // repository call and throws if the user lacks compras.administrar.
            return repo.Escanear(id, codigo, Operacion("reception-scan", new { id, codigo }));
        }

        public int Agregar(int id, int productoId)
        {
            return repo.Agregar(id, productoId, Operacion("reception-add", new { id, productoId }));
        }

        public int CambiarPartida(int id, int revision, int partida, decimal cantidad, decimal costo, bool quitar)
        {
            // Removal uses the same call with a flag. Only the action name changes to
            // reception-remove; the hashed arguments are the same either way.
            return repo.CambiarPartida(id, revision, partida, cantidad, costo, quitar, Operacion(quitar ? "reception-remove" : "reception-line", new { id, revision, partida, cantidad, costo }));
        }

        public int Confirmar(int id, int revision, bool actualizarCosto)
        {
            return repo.Confirmar(id, revision, actualizarCosto, Operacion("reception-confirm", new { id, revision, actualizarCosto }));
        }

        private int Exigir(string permiso, string mensaje)
        {
            var id = session.UsuarioActual?.Id;
            // Returns the verified user id, which Operacion stores as the acting user.
            if (!id.HasValue || usuarios.ObtenerPorId(id.Value)?.Activo != true || !auth.ObtenerPermisos(id.Value).Contains(permiso)) throw new InvalidOperationException(mensaje);
            return id.Value;
        }

        /// <summary>
        /// Anonymous types print their property names and values, so datos.ToString() yields text
        /// such as { id = 5, codigo = 123 } to hash. Guid format N gives 32 hex digits without
        /// hyphens.
        /// </summary>
        private OperacionRed Operacion<T>(string accion, T datos)
        {
            return new OperacionRed
            {
                Accion = accion,
                Contenido = AccessTokens.Hash(datos.ToString()),
                UsuarioId = Exigir("compras.administrar", "Tu usuario no tiene permiso para recibir mercancía."),
                Equipo = Environment.MachineName,
                Id = Guid.NewGuid().ToString("N")
            };
        }
    }
}
