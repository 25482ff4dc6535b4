namespace MiVeterinaria.Core.Models
{
    // Claves conocidas de la tabla configuracion.
    // Se usan desde todo el programa para no escribir las cadenas a mano en varios sitios.
    public static class ConfigKeys
    {
        /// <summary>
        /// These are const, so each value is compiled into every caller. Changing a string leaves
        /// settings already saved under the old key unread. Renaming the constant is harmless.
        /// </summary>
        public const string NegocioNombre = "negocio.nombre";
        public const string NegocioDireccion = "negocio.direccion";
        public const string NegocioTelefono = "negocio.telefono";
        public const string NegocioRfc = "negocio.rfc";
        public const string NegocioLogoPath = "negocio.logo_path";
        public const string NegocioSucursal = "negocio.sucursal";   // texto libre del sub-titulo; distinto de la sucursal actual del POS
        public const string TicketMensaje = "ticket.mensaje";
        public const string TicketAncho = "ticket.ancho";        // "80" | "58"
        public const string TicketImpresora = "ticket.impresora";     // vacio = impresora predeterminada
        public const string TicketAbrirCajon = "ticket.abrir_cajon";   // "1" | "0"
        /// <summary>
        /// The constant name drops the ".simbolo" suffix that the stored key carries.
        /// </summary>
        public const string Moneda = "moneda.simbolo";
        public const string ImpuestoActivo = "impuesto.activo";      // "1" | "0"
        public const string ImpuestoTasa = "impuesto.tasa";        // ej. "0.16"
        public const string ImpuestoIncluido = "impuesto.incluido";   // "1" = incluido en el precio
        public const string RespaldoCarpeta = "respaldo.carpeta";
        public const string RespaldoAutomatico = "respaldo.automatico";  // "1" | "0"
        public const string RespaldoUltimo = "respaldo.ultimo";      // fecha ISO
        public const string RespaldoConservar = "respaldo.conservar";   // cuantas copias locales diarias se conservan (0 = todas)
        public const string UiTema = "ui.tema";              // "claro" | "oscuro"
        /// <summary>
        /// These keys live under "seguridad.", a prefix that does not match the constant names.
        /// </summary>
        public const string RecuperacionSolicitud = "seguridad.recuperacion.solicitud";
        public const string RecuperacionConsumida = "seguridad.recuperacion.consumida";   // "1" | "0"
        public const string FolioPrefijo = "folio.prefijo";
        /// <summary>
        /// This is the invoice number counter, paired with folio.prefijo above.
        /// </summary>
        public const string FolioConsecutivo = "folio.consecutivo";
        public const string SucursalId = "sucursal.id";
        public const string SucursalNombre = "sucursal.nombre";
        public const string SucursalEsMatriz = "sucursal.es_matriz";
        public const string SyncUrl = "sync.url";
        public const string SyncToken = "sync.token";
        public const string SyncAutomatico = "sync.automatico";
        /// <summary>
        /// This is the general pull version, separate from the per-entity watermarks further down.
        /// </summary>
        public const string SyncPullVersion = "sync.pull_version";
        public const string SyncUltimoOk = "sync.ultimo_ok";
        public const string SyncUltimoError = "sync.ultimo_error";

        // Sincronizacion: modo de cuenta y funciones contratadas por sucursal.
        public const string SyncModo = "sync.modo";                   // "self" (autogestionado) | "codigo" (se ingresa el codigo de cuenta)
        public const string SyncCodigo = "sync.codigo";                 // codigo legible de la cuenta
        public const string SyncSuscripcionActiva = "sync.suscripcion_activa";  // "1" | "0"
        public const string SyncSuscripcionVence = "sync.suscripcion_vence";   // fecha ISO o vacio = sin vencimiento programado
        public const string SyncExpedienteActivo = "sync.expediente_activo";  // "1" | "0"
        public const string SyncTraspasosActivo = "sync.traspasos_activo";   // "1" | "0"
        public const string SyncReportesActivo = "sync.reportes_activo";   // "1" | "0", comparativos multi-sucursal
        public const string SyncCatalogoActivo = "sync.catalogo_activo";   // "1" | "0", catalogo controlado de vacunas/desparasitantes
        /// <summary>
        /// Each entity has its own watermark, so one can advance while another stays behind.
        /// </summary>
        public const string SyncExpMascotasPull = "sync.exp_mascotas_pull";   // watermark: version de las mascotas (pull)
        public const string SyncExpConsultasPull = "sync.exp_consultas_pull";  // watermark: version de las consultas (pull)
        public const string SyncExpVacunasPull = "sync.exp_vacunas_pull";    // watermark: version de las vacunas (pull)
        public const string SyncTraspasoPull = "sync.traspaso_pull";      // watermark: version de los traspasos de esta sucursal (pull)
        /// <summary>
        /// This is the traspaso numbering counter, a different key from the invoice counter
        /// folio.consecutivo.
        /// </summary>
        public const string TraspasoConsecutivo = "traspaso.consecutivo";
        public const string SyncCatalogoPull = "sync.catalogo_pull";     // watermark: version del catalogo controlado (pull)
        public const string SyncMachineFallback = "sync.machine_fallback";  // identificador de equipo de respaldo
    }
}
