/*
 * Contracts for the data layer: one repository interface for each stored area, covering users and
 * permissions, audit, settings, clients, pets, consultations, appointments, vaccines, vets,
 * services, products, categories, stock, cash sessions, purchases, sales, suppliers and
 * promotions. Further interfaces cover rows shared with other branches and ticket printing. Only
 * signatures are defined here, so storage and behavior belong to the implementations. Most create
 * methods return the new int id. The remote, clinical-record and transfer interfaces address rows
 * by string uid instead.
 */
using System;
using System.Collections.Generic;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Core.Interfaces
{
    public interface IUsuarioRepository
    {
        /// <summary>
        /// The flag here includes inactive users, while the other listings with a flag take
        /// soloActivos or soloActivas, so check which sense a call passes.
        /// </summary>
        List<Usuario> Listar(bool incluirInactivos);
        List<Rol> ListarRoles();
        Usuario ObtenerPorId(int id);
        Usuario ObtenerPorNombreUsuario(string nombreUsuario);
        int Crear(Usuario usuario);
        void Actualizar(Usuario usuario);
        /// <summary>
        /// Receives an already computed hash and its salt, not a plain password.
        /// </summary>
        void CambiarPassword(int usuarioId, string hash, string salt);
        void CambiarPin(int usuarioId, string pinHash);
        void CambiarActivo(int usuarioId, bool activo);
        List<Permiso> ListarPermisos();
        HashSet<string> ObtenerPermisosDeRol(int rolId);
        /// <summary>
        /// Overrides come back keyed by permission id, the same id EstablecerOverride takes.
        /// </summary>
        Dictionary<int, bool> ObtenerOverrides(int usuarioId);
        HashSet<string> ObtenerPermisos(int usuarioId);
        /// <summary>
        /// The flag is nullable, so a caller can pass true, false or null for one permission of one
        /// user.
        /// </summary>
        void EstablecerOverride(int usuarioId, int permisoId, bool? permitido);
    }

    public interface IAuditoriaRepository
    {
        void Registrar(Auditoria a);
    }

    public interface IConfiguracionRepository
    {
        Dictionary<string, string> ObtenerTodos();
        void Guardar(string clave, string valor);
        void GuardarVarios(IDictionary<string, string> valores);
    }

    public interface IMantenimientoRepository
    {
        void RestablecerAlPuntoInicial();
    }

    public interface IClienteRepository
    {
        List<Cliente> Listar(bool soloActivos);
        Cliente ObtenerPorId(int id);
        int Crear(Cliente x);
        void Actualizar(Cliente x);
        void Eliminar(int id);
    }

    public interface IMascotaRepository
    {
        /// <summary>
        /// Filters by a search term as well as by the active flag.
        /// </summary>
        List<Mascota> Listar(string termino, bool soloActivos);
        List<Mascota> ListarPorDueno(int clienteId);
        Mascota ObtenerPorId(int id);
        int Crear(Mascota x);
        void Actualizar(Mascota x);
        void Eliminar(int id);
    }

    public interface IConsultaRepository
    {
        int Crear(Consulta orden);
        Consulta ObtenerPorId(int id);
        List<Consulta> Listar(string estado, DateTime desde, DateTime hasta);
        List<Consulta> ListarPorMascota(int mascotaId);
        /// <summary>
        /// The caller passes the state it expects the consultation to be in, along with the new
        /// state and the time of the change; Cancelar takes an expected state and a time in the
        /// same way.
        /// </summary>
        void CambiarEstado(int id, string estadoEsperado, string estadoNuevo, DateTime fecha);
        void GuardarExpediente(Consulta o);
        void Cancelar(int id, string estadoEsperado, DateTime fecha);
    }

    public interface ICitaRepository
    {
        int Crear(Cita x);
        void Actualizar(Cita x);
        List<Cita> ListarRango(DateTime desde, DateTime hasta);
        List<Cita> ListarPorMascota(int mascotaId);
        List<Cita> Buscar(string termino);
        void CambiarEstado(int id, string estado);
        void Eliminar(int id);
    }

    public interface IVacunaRepository
    {
        List<Vacuna> ListarPorMascota(int mascotaId);
        int Crear(Vacuna x);
        void Eliminar(int id);
        /// <summary>
        /// Returns IEnumerable rather than List, so callers should not count on indexing or a
        /// materialized collection.
        /// </summary>
        IEnumerable<Vacuna> ListarPendientes();
    }

    public interface IVeterinarioRepository
    {
        List<Veterinario> Listar(bool soloActivos);
        int Crear(Veterinario x);
        void Actualizar(Veterinario x);
        void Eliminar(int id);
    }

    public interface IServicioVetRepository
    {
        List<ServicioVet> Listar(bool soloActivos);
        ServicioVet ObtenerPorId(int id);
        int Crear(ServicioVet x);
        void Actualizar(ServicioVet x);
        void Eliminar(int id);
        int Contar();
    }

    public interface IProductoRepository
    {
        List<Producto> Listar(bool soloActivos);
        /// <summary>
        /// limite caps how many matches come back.
        /// </summary>
        List<Producto> Buscar(string termino, int limite);
        List<Producto> ListarBajoStock();
        Producto ObtenerPorId(int id);
        Producto ObtenerPorCodigo(string codigo);
        Producto ObtenerPorClave(string clave);
        /// <summary>
        /// Unlike ObtenerPorCodigo, this lookup also reaches inactive products.
        /// </summary>
        Producto ObtenerPorCodigoIncluyendoInactivos(string codigo);
        /// <summary>
        /// excluirId lets an edit check a code for duplicates while leaving out the product being
        /// edited.
        /// </summary>
        bool ExisteCodigo(string codigo, int excluirId);
        int Crear(Producto p);
        void Actualizar(Producto p);
        /// <summary>
        /// Unlike Actualizar, it carries the user, reason and reference for the stock change, the
        /// same details that AjustarExistenciaPorCodigo takes.
        /// </summary>
        void ActualizarIncluyendoExistencia(Producto p, int? usuarioId, string motivo, string referencia);
        void Eliminar(int id);
        /// <summary>
        /// The delta is a signed decimal, so one call can add or remove stock; the result is
        /// reported as a bool.
        /// </summary>
        bool AjustarExistenciaPorCodigo(string codigo, decimal delta, int? usuarioId, string motivo, string referencia);
    }

    public interface ICategoriaRepository
    {
        List<Categoria> Listar(bool soloActivas);
        Categoria ObtenerPorNombreIncluyendoInactivas(string nombre);
        int Crear(Categoria categoria);
        void Actualizar(Categoria categoria);
        void Eliminar(int id);
    }

    public interface IInventarioRepository
    {
        /// <summary>
        /// The only write method in this file that returns a decimal.
        /// </summary>
        decimal AplicarMovimiento(InventarioMovimiento m);
        List<InventarioMovimiento> ListarPorProducto(int productoId, int limite);
    }

    public interface ICajaRepository
    {
        CajaSesion ObtenerAbiertaPorUsuario(int usuarioId);
        List<CajaSesion> ListarAbiertas();
        CajaSesion ObtenerPorId(int id);
        /// <summary>
        /// Returns the id of the new cash session.
        /// </summary>
        int AbrirCaja(int usuarioId, decimal montoInicial);
        void RegistrarMovimiento(MovimientoCaja m);
        List<MovimientoCaja> ListarMovimientos(int cajaSesionId);
        ResumenCorte CalcularResumen(int cajaSesionId);
        /// <summary>
        /// Takes the counted cash and the closing user, and returns the resulting CorteCaja;
        /// CalcularResumen gives the figures for the same session without closing it.
        /// </summary>
        CorteCaja CerrarCaja(int cajaSesionId, decimal efectivoReal, int usuarioId);
        List<CorteCaja> ListarCortes(DateTime desde, DateTime hasta);
    }

    public interface ICompraRepository
    {
        /// <summary>
        /// The caller decides for each purchase whether to update costs, and gets back the Compra
        /// rather than an id.
        /// </summary>
        Compra Registrar(Compra compra, bool actualizarCosto);
        Compra ObtenerPorId(int id);
        List<Compra> Listar(DateTime desde, DateTime hasta, int? proveedorId);
    }

    public interface IVentaRepository
    {
        Venta Registrar(Venta venta);
        /// <summary>
        /// Stock return and the nullable refund session are chosen for each cancellation;
        /// DevolucionResultado reports the outcome, including StockReintegrado and
        /// EfectivoDevuelto.
        /// </summary>
        DevolucionResultado Cancelar(int ventaId, int usuarioId, string motivo, bool reintegrarStock, int? cajaSesionDevolucionId);
        Venta ObtenerPorId(int id);
        List<VentaResumen> ListarTickets(DateTime desde, DateTime hasta);
        List<VentaDiaResumen> ResumenPorDia(DateTime desde);
        ReporteVentas GenerarReporte(DateTime desde, DateTime hasta, int top);
        /// <summary>
        /// corte is the day reported separately through VentasDelCorte and TotalDelCorte in
        /// ResumenNegocio.
        /// </summary>
        ResumenNegocio GenerarResumenNegocio(DateTime desde, DateTime hasta, DateTime corte);
    }

    public interface IProveedorRepository
    {
        List<Proveedor> Listar(bool soloActivos);
        Proveedor ObtenerPorId(int id);
        int Crear(Proveedor p);
        void Actualizar(Proveedor p);
        void Eliminar(int id);
    }

    public interface IPromocionRepository
    {
        List<Promocion> Listar(bool soloActivas);
        Promocion ObtenerVigentePorProducto(int productoId);
        int Crear(Promocion p);
        void Actualizar(Promocion p);
        void Eliminar(int id);
    }

    public interface IInventarioRemotoRepository
    {
        void Upsert(IEnumerable<InventarioRemoto> filas);
        List<InventarioRemoto> Buscar(string termino, int limite);
        int ContarSucursales();
    }

    public interface IExpedienteRemotoRepository
    {
        List<ExpMascotaLocal> MascotasPendientes();
        List<ExpConsultaLocal> ConsultasPendientes();
        List<ExpVacunaLocal> VacunasPendientes();
        /// <summary>
        /// Rows are marked by table name and uid, not by int id.
        /// </summary>
        void MarcarSincronizadas(string tabla, IEnumerable<string> uids);
        void UpsertMascotas(IEnumerable<ExpMascotaRemota> filas);
        void UpsertConsultas(IEnumerable<ExpConsultaRemota> filas);
        void UpsertVacunas(IEnumerable<ExpVacunaRemota> filas);
        List<ExpMascotaRemota> BuscarMascotas(string termino, int limite);
        /// <summary>
        /// Remote rows are addressed by branch id together with the pet uid.
        /// </summary>
        List<ExpConsultaRemota> ConsultasDe(string sucursalId, string mascotaUid);
        List<ExpVacunaRemota> VacunasDe(string sucursalId, string mascotaUid);
        int ContarSucursales();
    }

    public interface ITraspasoRepository
    {
        void CrearLocal(TraspasoLocal t);
        List<TraspasoLocal> Listar(int limite);
        TraspasoLocal ObtenerPorUid(string uid);
        int ContarEntrantes();
        List<TraspasoLocal> Pendientes();
        /// <summary>
        /// Transfers are keyed by uid throughout this interface.
        /// </summary>
        void MarcarPushed(string uid);
        void UpsertRemoto(TraspasoLocal t);
        void CambiarEstado(string uid, string estado);
        void MarcarEntrada(string uid);
        void MarcarRestaurado(string uid);
        List<TraspasoLocal> ParaRestaurar();
    }

    public interface ITicketPrinter
    {
        /// <summary>
        /// Prints to a printer chosen by name; VistaPreviaTexto renders the same TicketData as
        /// text.
        /// </summary>
        void Imprimir(TicketData ticket, string nombreImpresora);
        string VistaPreviaTexto(TicketData ticket);
    }
}
