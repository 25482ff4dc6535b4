-- Mi Veterinaria: base schema.
-- DbInitializer runs this script on every start, before the migrations, so every statement must be
-- safe to re-run on an existing database (IF NOT EXISTS, INSERT OR IGNORE). Indexes here use only
-- columns that existed before migration v2; columns added by later migrations are also declared
-- below so a new database gets them at once, and AgregarColumnaSiFalta then skips them.
-- Money and quantities are TEXT (invariant decimal strings, as Dapper binds decimal); dates are
-- TEXT. Compare or sort such columns with CAST(... AS REAL).
-- vacunas, citas, veterinarios, inventario_remoto, exp_remoto_*, traspasos and traspaso_items are
-- created by the migrations; the cloud, transfer and return tables by migration v16.

-- ---------------------------------------------------------------------------------------------
-- Users, roles, permissions, audit, configuration
-- ---------------------------------------------------------------------------------------------

CREATE TABLE IF NOT EXISTS roles (
    id     INTEGER PRIMARY KEY,
    nombre TEXT NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS permisos (
    id          INTEGER PRIMARY KEY,
    clave       TEXT NOT NULL UNIQUE,
    descripcion TEXT
);

CREATE TABLE IF NOT EXISTS rol_permisos (
    rol_id     INTEGER NOT NULL REFERENCES roles(id) ON DELETE CASCADE,
    permiso_id INTEGER NOT NULL REFERENCES permisos(id) ON DELETE CASCADE,
    PRIMARY KEY (rol_id, permiso_id)
);

-- The first run is detected by an empty usuarios table, so this script never inserts a user.
CREATE TABLE IF NOT EXISTS usuarios (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre            TEXT NOT NULL,
    usuario           TEXT NOT NULL UNIQUE COLLATE NOCASE,
    password_hash     TEXT NOT NULL,
    salt              TEXT,
    pin_hash          TEXT,
    rol_id            INTEGER NOT NULL DEFAULT 3 REFERENCES roles(id),
    activo            INTEGER NOT NULL DEFAULT 1,
    intentos_fallidos INTEGER NOT NULL DEFAULT 0,
    bloqueado_hasta   TEXT,
    fecha_creacion    TEXT
);

-- Per-user override of a role permission: permitido 1 grants, 0 denies; no row inherits the role.
CREATE TABLE IF NOT EXISTS usuario_permisos (
    usuario_id INTEGER NOT NULL REFERENCES usuarios(id) ON DELETE CASCADE,
    permiso_id INTEGER NOT NULL REFERENCES permisos(id) ON DELETE CASCADE,
    permitido  INTEGER NOT NULL,
    PRIMARY KEY (usuario_id, permiso_id)
);

CREATE TABLE IF NOT EXISTS auditoria (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    usuario_id INTEGER,
    accion     TEXT NOT NULL,
    entidad    TEXT,
    entidad_id TEXT,
    detalle    TEXT,
    fecha      TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS configuracion (
    clave TEXT PRIMARY KEY,
    valor TEXT
);

-- ---------------------------------------------------------------------------------------------
-- Catalogue and stock
-- ---------------------------------------------------------------------------------------------

CREATE TABLE IF NOT EXISTS categorias (
    id     INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre TEXT NOT NULL,
    activo INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS productos (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    codigo_barras      TEXT,
    clave              TEXT,
    nombre             TEXT NOT NULL,
    categoria_id       INTEGER,
    precio_venta       TEXT NOT NULL DEFAULT '0',
    precio_mayoreo     TEXT,
    costo              TEXT NOT NULL DEFAULT '0',
    existencia         TEXT NOT NULL DEFAULT '0',
    stock_minimo       TEXT NOT NULL DEFAULT '0',
    unidad             TEXT NOT NULL DEFAULT 'pieza',
    imagen_path        TEXT,
    activo             INTEGER NOT NULL DEFAULT 1,
    es_vendible        INTEGER NOT NULL DEFAULT 1,
    es_insumo          INTEGER NOT NULL DEFAULT 0,
    fecha_modificacion TEXT
);

-- cantidad is signed: entries positive, withdrawals negative.
CREATE TABLE IF NOT EXISTS inventario_movimientos (
    id                    INTEGER PRIMARY KEY AUTOINCREMENT,
    producto_id           INTEGER NOT NULL,
    tipo                  TEXT NOT NULL,
    cantidad              TEXT NOT NULL DEFAULT '0',
    existencia_resultante TEXT NOT NULL DEFAULT '0',
    motivo                TEXT,
    referencia            TEXT,
    usuario_id            INTEGER,
    fecha                 TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS promociones (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre       TEXT NOT NULL,
    producto_id  INTEGER NOT NULL,
    precio_promo TEXT NOT NULL DEFAULT '0',
    desde        TEXT,
    hasta        TEXT,
    activo       INTEGER NOT NULL DEFAULT 1
);

-- ---------------------------------------------------------------------------------------------
-- Suppliers, purchases, shared goods reception
-- ---------------------------------------------------------------------------------------------

CREATE TABLE IF NOT EXISTS proveedores (
    id       INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre   TEXT NOT NULL,
    contacto TEXT,
    telefono TEXT,
    correo   TEXT,
    activo   INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS compras (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    proveedor_id INTEGER,
    fecha        TEXT NOT NULL,
    total        TEXT NOT NULL DEFAULT '0',
    usuario_id   INTEGER,
    nota         TEXT
);

CREATE TABLE IF NOT EXISTS detalle_compras (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    compra_id      INTEGER NOT NULL REFERENCES compras(id) ON DELETE CASCADE,
    producto_id    INTEGER NOT NULL,
    cantidad       TEXT NOT NULL DEFAULT '0',
    costo_unitario TEXT NOT NULL DEFAULT '0',
    subtotal       TEXT NOT NULL DEFAULT '0'
);

-- One reception per supplier invoice, filled from several terminals; revision guards concurrent
-- edits.
CREATE TABLE IF NOT EXISTS recepciones_compartidas (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    proveedor_id INTEGER NOT NULL,
    folio        TEXT NOT NULL,
    estado       TEXT NOT NULL DEFAULT 'abierta',
    revision     INTEGER NOT NULL DEFAULT 0,
    fecha        TEXT NOT NULL,
    UNIQUE (proveedor_id, folio)
);

CREATE TABLE IF NOT EXISTS recepciones_partidas (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    recepcion_id   INTEGER NOT NULL REFERENCES recepciones_compartidas(id) ON DELETE CASCADE,
    producto_id    INTEGER NOT NULL,
    cantidad       TEXT NOT NULL DEFAULT '0',
    costo_unitario TEXT NOT NULL DEFAULT '0'
);

-- Receipt of an operation sent by another terminal, so a retransmission takes effect only once.
CREATE TABLE IF NOT EXISTS red_operaciones (
    equipo     TEXT NOT NULL,
    operacion  TEXT NOT NULL,
    accion     TEXT NOT NULL,
    contenido  TEXT,
    usuario_id INTEGER NOT NULL,
    resultado  TEXT,
    PRIMARY KEY (equipo, operacion)
);

-- ---------------------------------------------------------------------------------------------
-- Cash register and sales
-- ---------------------------------------------------------------------------------------------

CREATE TABLE IF NOT EXISTS caja_sesiones (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    usuario_id     INTEGER NOT NULL,
    fecha_apertura TEXT NOT NULL,
    monto_inicial  TEXT NOT NULL DEFAULT '0',
    fecha_cierre   TEXT,
    estado         TEXT NOT NULL DEFAULT 'abierta'
);

-- tipo: 'apertura', 'entrada' or 'salida'.
CREATE TABLE IF NOT EXISTS movimientos_caja (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    caja_sesion_id INTEGER NOT NULL,
    tipo           TEXT NOT NULL,
    monto          TEXT NOT NULL DEFAULT '0',
    motivo         TEXT,
    usuario_id     INTEGER,
    fecha          TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS cortes_caja (
    id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    caja_sesion_id      INTEGER NOT NULL,
    fecha               TEXT NOT NULL,
    total_ventas        TEXT NOT NULL DEFAULT '0',
    total_efectivo      TEXT NOT NULL DEFAULT '0',
    total_tarjeta       TEXT NOT NULL DEFAULT '0',
    total_transferencia TEXT NOT NULL DEFAULT '0',
    efectivo_esperado   TEXT NOT NULL DEFAULT '0',
    efectivo_real       TEXT NOT NULL DEFAULT '0',
    diferencia          TEXT NOT NULL DEFAULT '0',
    usuario_id          INTEGER NOT NULL
);

-- estado: 'completada' or 'cancelada'. consulta_id is the charged consultation, if any; it has no
-- foreign key because MantenimientoRepository deletes consultas before ventas.
CREATE TABLE IF NOT EXISTS ventas (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    folio              TEXT UNIQUE,
    fecha              TEXT NOT NULL,
    usuario_id         INTEGER NOT NULL,
    caja_sesion_id     INTEGER,
    consulta_id        INTEGER,
    subtotal           TEXT NOT NULL DEFAULT '0',
    descuento          TEXT NOT NULL DEFAULT '0',
    impuesto           TEXT NOT NULL DEFAULT '0',
    total              TEXT NOT NULL DEFAULT '0',
    estado             TEXT NOT NULL DEFAULT 'completada',
    motivo_cancelacion TEXT,
    fecha_cancelacion  TEXT
);

-- producto_id is 0 for lines that are not catalogue products (services), so it has no foreign
-- key. subtotal is the net line amount after the line discount.
CREATE TABLE IF NOT EXISTS detalle_ventas (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    venta_id        INTEGER NOT NULL REFERENCES ventas(id) ON DELETE CASCADE,
    producto_id     INTEGER NOT NULL DEFAULT 0,
    descripcion     TEXT,
    cantidad        TEXT NOT NULL DEFAULT '0',
    precio_unitario TEXT NOT NULL DEFAULT '0',
    costo_unitario  TEXT NOT NULL DEFAULT '0',
    descuento       TEXT NOT NULL DEFAULT '0',
    subtotal        TEXT NOT NULL DEFAULT '0'
);

-- metodo: 'efectivo', 'tarjeta' or 'transferencia'. Cash is stored net of change.
CREATE TABLE IF NOT EXISTS pagos_venta (
    id       INTEGER PRIMARY KEY AUTOINCREMENT,
    venta_id INTEGER NOT NULL REFERENCES ventas(id) ON DELETE CASCADE,
    metodo   TEXT NOT NULL,
    monto    TEXT NOT NULL DEFAULT '0'
);

-- Suspended tickets ("tickets pendientes"); the lines mirror VentaLinea.
CREATE TABLE IF NOT EXISTS pendientes (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    numero            INTEGER,
    usuario_id        INTEGER,
    fecha             TEXT NOT NULL,
    descuento_general TEXT NOT NULL DEFAULT '0',
    total             TEXT NOT NULL DEFAULT '0'
);

CREATE TABLE IF NOT EXISTS pendientes_detalle (
    id                          INTEGER PRIMARY KEY AUTOINCREMENT,
    pendiente_id                INTEGER NOT NULL REFERENCES pendientes(id) ON DELETE CASCADE,
    producto_id                 INTEGER NOT NULL DEFAULT 0,
    nombre                      TEXT,
    codigo_barras               TEXT,
    unidad                      TEXT,
    cantidad                    TEXT NOT NULL DEFAULT '0',
    precio_unitario             TEXT NOT NULL DEFAULT '0',
    precio_normal               TEXT NOT NULL DEFAULT '0',
    precio_mayoreo              TEXT,
    descuento                   TEXT NOT NULL DEFAULT '0',
    imagen_path                 TEXT,
    es_promocion                INTEGER NOT NULL DEFAULT 0,
    producto_fecha_modificacion TEXT
);

-- ---------------------------------------------------------------------------------------------
-- Clinic: clients, pets, services, consultations, laboratory, prescriptions
-- ---------------------------------------------------------------------------------------------

CREATE TABLE IF NOT EXISTS clientes (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre    TEXT NOT NULL,
    telefono  TEXT,
    correo    TEXT,
    direccion TEXT,
    notas     TEXT,
    activo    INTEGER NOT NULL DEFAULT 1
);

-- sexo 'macho'/'hembra'/''; tamano 'chico'/'mediano'/'grande'; foto is a file path.
CREATE TABLE IF NOT EXISTS mascotas (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    cliente_id       INTEGER REFERENCES clientes(id),
    nombre           TEXT NOT NULL,
    especie          TEXT,
    raza             TEXT,
    sexo             TEXT,
    fecha_nacimiento TEXT,
    peso             TEXT,
    color            TEXT,
    esterilizado     INTEGER NOT NULL DEFAULT 0,
    microchip        TEXT,
    foto             TEXT,
    tamano           TEXT,
    notas            TEXT,
    activo           INTEGER NOT NULL DEFAULT 1,
    fecha_registro   TEXT,
    uid              TEXT,
    sync_pendiente   INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS servicios_vet (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre           TEXT NOT NULL,
    descripcion      TEXT,
    precio_chico     TEXT NOT NULL DEFAULT '0',
    precio_mediano   TEXT NOT NULL DEFAULT '0',
    precio_grande    TEXT NOT NULL DEFAULT '0',
    duracion_minutos INTEGER NOT NULL DEFAULT 0,
    activo           INTEGER NOT NULL DEFAULT 1
);

-- estado: 'espera' -> 'en_proceso' -> 'lista' -> 'entregada', or 'cancelada'. folio is
-- "CONS-" + id; a temporary unique value is written first.
CREATE TABLE IF NOT EXISTS consultas (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    folio          TEXT UNIQUE,
    mascota_id     INTEGER NOT NULL REFERENCES mascotas(id),
    cliente_id     INTEGER,
    usuario_id     INTEGER NOT NULL,
    caja_sesion_id INTEGER,
    venta_id       INTEGER,
    fecha_ingreso  TEXT NOT NULL,
    fecha_inicio   TEXT,
    fecha_lista    TEXT,
    fecha_entrega  TEXT,
    estado         TEXT NOT NULL DEFAULT 'espera',
    veterinario    TEXT,
    observaciones  TEXT,
    motivo         TEXT,
    peso           TEXT,
    temperatura    TEXT,
    sintomas       TEXT,
    diagnostico    TEXT,
    tratamiento    TEXT,
    subtotal       TEXT NOT NULL DEFAULT '0',
    impuesto       TEXT NOT NULL DEFAULT '0',
    total          TEXT NOT NULL DEFAULT '0',
    uid            TEXT,
    sync_pendiente INTEGER NOT NULL DEFAULT 1
);

-- Services of a consultation; orden_id is the consultation id.
CREATE TABLE IF NOT EXISTS detalle_consultas (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    orden_id        INTEGER NOT NULL REFERENCES consultas(id) ON DELETE CASCADE,
    servicio_id     INTEGER NOT NULL,
    servicio_nombre TEXT,
    precio          TEXT NOT NULL DEFAULT '0',
    cantidad        TEXT NOT NULL DEFAULT '1'
);

-- estado: 'pendiente', 'en_proceso', 'completado' or 'cancelado'.
CREATE TABLE IF NOT EXISTS lab_estudios (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    mascota_id      INTEGER NOT NULL REFERENCES mascotas(id),
    consulta_id     INTEGER REFERENCES consultas(id),
    nombre          TEXT NOT NULL,
    laboratorio     TEXT,
    muestra         TEXT,
    veterinario     TEXT,
    motivo          TEXT,
    resultado       TEXT,
    interpretacion  TEXT,
    observaciones   TEXT,
    estado          TEXT NOT NULL DEFAULT 'pendiente',
    fecha_solicitud TEXT NOT NULL,
    fecha_muestra   TEXT,
    fecha_resultado TEXT,
    revision        INTEGER NOT NULL DEFAULT 1,
    creado_por      INTEGER,
    actualizado_por INTEGER
);

CREATE TABLE IF NOT EXISTS lab_resultados (
    estudio_id INTEGER NOT NULL REFERENCES lab_estudios(id) ON DELETE CASCADE,
    posicion   INTEGER NOT NULL,
    parametro  TEXT NOT NULL,
    valor      TEXT,
    unidad     TEXT,
    referencia TEXT,
    PRIMARY KEY (estudio_id, posicion)
);

CREATE TABLE IF NOT EXISTS lab_adjuntos (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    estudio_id INTEGER NOT NULL REFERENCES lab_estudios(id) ON DELETE CASCADE,
    nombre     TEXT NOT NULL,
    contenido  BLOB NOT NULL
);

CREATE TABLE IF NOT EXISTS lab_versiones (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    estudio_id INTEGER NOT NULL REFERENCES lab_estudios(id) ON DELETE CASCADE,
    revision   INTEGER NOT NULL,
    usuario_id INTEGER,
    fecha      TEXT NOT NULL,
    contenido  TEXT
);

-- A new prescription is inserted with its keys only and then completed by an UPDATE that requires
-- estado 'borrador', so the defaults below matter. estado: 'borrador', 'emitida' or 'anulada'.
CREATE TABLE IF NOT EXISTS recetas (
    id                    INTEGER PRIMARY KEY AUTOINCREMENT,
    mascota_id            INTEGER NOT NULL REFERENCES mascotas(id),
    consulta_id           INTEGER REFERENCES consultas(id),
    estado                TEXT NOT NULL DEFAULT 'borrador',
    revision              INTEGER NOT NULL DEFAULT 0,
    fecha_creacion        TEXT NOT NULL,
    fecha_emision         TEXT,
    creado_por            INTEGER,
    actualizado_por       INTEGER,
    veterinario           TEXT,
    cedula                TEXT,
    indicaciones          TEXT,
    paciente_nombre       TEXT,
    paciente_datos        TEXT,
    propietario_nombre    TEXT,
    propietario_telefono  TEXT,
    propietario_direccion TEXT,
    negocio_nombre        TEXT,
    negocio_direccion     TEXT,
    negocio_telefono      TEXT,
    motivo_anulacion      TEXT,
    fecha_anulacion       TEXT
);

CREATE TABLE IF NOT EXISTS receta_medicamentos (
    receta_id   INTEGER NOT NULL REFERENCES recetas(id) ON DELETE CASCADE,
    posicion    INTEGER NOT NULL,
    medicamento TEXT NOT NULL,
    dosis       TEXT,
    via         TEXT,
    frecuencia  TEXT,
    duracion    TEXT,
    PRIMARY KEY (receta_id, posicion)
);

-- ---------------------------------------------------------------------------------------------
-- Indexes (only columns present before any migration)
-- ---------------------------------------------------------------------------------------------

CREATE INDEX IF NOT EXISTS idx_inventario_movimientos_producto ON inventario_movimientos(producto_id);
CREATE INDEX IF NOT EXISTS idx_detalle_compras_compra ON detalle_compras(compra_id);
CREATE INDEX IF NOT EXISTS idx_recepciones_partidas_recepcion ON recepciones_partidas(recepcion_id);
CREATE INDEX IF NOT EXISTS idx_movimientos_caja_sesion ON movimientos_caja(caja_sesion_id);
CREATE INDEX IF NOT EXISTS idx_ventas_fecha ON ventas(fecha);
CREATE INDEX IF NOT EXISTS idx_ventas_caja_sesion ON ventas(caja_sesion_id);
CREATE INDEX IF NOT EXISTS idx_detalle_ventas_venta ON detalle_ventas(venta_id);
CREATE INDEX IF NOT EXISTS idx_pagos_venta_venta ON pagos_venta(venta_id);
CREATE INDEX IF NOT EXISTS idx_mascotas_cliente ON mascotas(cliente_id);
CREATE INDEX IF NOT EXISTS idx_consultas_fecha_ingreso ON consultas(fecha_ingreso);
CREATE INDEX IF NOT EXISTS idx_consultas_mascota ON consultas(mascota_id);
CREATE INDEX IF NOT EXISTS idx_detalle_consultas_orden ON detalle_consultas(orden_id);
CREATE INDEX IF NOT EXISTS idx_lab_estudios_mascota ON lab_estudios(mascota_id);
CREATE INDEX IF NOT EXISTS idx_recetas_mascota ON recetas(mascota_id);

-- ---------------------------------------------------------------------------------------------
-- Seed data (INSERT OR IGNORE: existing rows are never changed)
-- ---------------------------------------------------------------------------------------------

-- Role 1 is the owner/administrator created by the first-run wizard; new users default to role 3.
INSERT OR IGNORE INTO roles (id, nombre) VALUES
    (1, 'Administrador'),
    (2, 'Encargado'),
    (3, 'Cajero'),
    (4, 'Veterinario');

-- Every permission of MiVeterinaria.Core.Models.Permisos.
INSERT OR IGNORE INTO permisos (id, clave, descripcion) VALUES
    (1,  'traspasos.ver',              'Ver traspasos y sucursales'),
    (2,  'traspasos.devolver',         'Devolver mercancía de un traspaso recibido'),
    (3,  'traspasos.enviar',           'Enviar traspasos a otras sucursales'),
    (4,  'traspasos.recibir',          'Recibir traspasos de otras sucursales'),
    (5,  'traspasos.configurar',       'Configurar los traspasos entre sucursales'),
    (6,  'venta.cancelar',             'Cancelar ventas y registrar devoluciones'),
    (7,  'venta.descuento',            'Aplicar descuentos en la venta'),
    (8,  'productos.administrar',      'Administrar productos, insumos y categorías'),
    (9,  'producto.eliminar',          'Eliminar productos'),
    (10, 'inventario.ajustar',         'Ajustar existencias de inventario'),
    (11, 'caja.salida',                'Registrar salidas de dinero de la caja'),
    (12, 'caja.corte',                 'Realizar el corte de caja'),
    (13, 'usuarios.administrar',       'Administrar usuarios y permisos'),
    (14, 'configuracion.editar',       'Editar la configuración del sistema'),
    (15, 'reportes.ver',               'Ver reportes'),
    (16, 'respaldo.administrar',       'Administrar respaldos'),
    (17, 'sucursales.stock.ver',       'Consultar existencias de otras sucursales'),
    (18, 'compras.productos.capturar', 'Dar de alta productos desde la recepción de mercancía'),
    (19, 'compras.administrar',        'Registrar compras y recibir mercancía'),
    (20, 'proveedores.administrar',    'Administrar proveedores'),
    (21, 'consultas.gestionar',        'Crear, atender, cancelar y cobrar consultas'),
    (22, 'servicios.gestionar',        'Administrar servicios y precios'),
    (23, 'mascotas.gestionar',         'Registrar y editar mascotas'),
    (24, 'laboratorio.ver',            'Consultar estudios de laboratorio'),
    (25, 'laboratorio.gestionar',      'Registrar y editar estudios de laboratorio'),
    (26, 'recetas.ver',                'Consultar recetas'),
    (27, 'recetas.gestionar',          'Elaborar, emitir y anular recetas');

-- Administrador: every permission.
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id)
    SELECT 1, id FROM permisos;

-- Encargado: everything except users, configuration, backups and transfer setup.
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id)
    SELECT 2, id FROM permisos WHERE clave NOT IN
        ('usuarios.administrar', 'configuracion.editar', 'respaldo.administrar', 'traspasos.configurar');

-- Cajero: reception and charging of consultations.
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id)
    SELECT 3, id FROM permisos WHERE clave IN
        ('consultas.gestionar', 'mascotas.gestionar', 'laboratorio.ver', 'recetas.ver',
         'traspasos.ver', 'sucursales.stock.ver');

-- Veterinario: clinical work.
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id)
    SELECT 4, id FROM permisos WHERE clave IN
        ('consultas.gestionar', 'mascotas.gestionar', 'laboratorio.ver', 'laboratorio.gestionar',
         'recetas.ver', 'recetas.gestionar', 'sucursales.stock.ver');

-- Default configuration. Keys the code deletes on purpose (balanza.*, sync.token, sync.codigo,
-- sync.machine_fallback, respaldo.carpeta, respaldo.ultimo, cfdi secrets) are not seeded, or this
-- script would bring them back on the next start.
INSERT OR IGNORE INTO configuracion (clave, valor) VALUES
    ('sistema.producto',    'mi-veterinaria-pos'),
    ('negocio.nombre',      'Mi Veterinaria'),
    ('negocio.direccion',   ''),
    ('negocio.telefono',    ''),
    ('negocio.rfc',         ''),
    ('negocio.sucursal',    ''),
    ('ticket.mensaje',      'Gracias por su preferencia'),
    ('ticket.ancho',        '80'),
    ('ticket.impresora',    ''),
    ('ticket.abrir_cajon',  '0'),
    ('moneda.simbolo',      '$'),
    ('impuesto.activo',     '0'),
    ('impuesto.tasa',       '0.16'),
    ('impuesto.incluido',   '1'),
    ('folio.prefijo',       'V-'),
    ('folio.consecutivo',   '1'),
    ('respaldo.automatico', '1'),
    ('respaldo.conservar',  '14'),
    ('ui.tema',             'azul');
