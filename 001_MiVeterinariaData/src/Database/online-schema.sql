-- Mi Veterinaria: tables of the online services (email reports, branch stock search relay).
-- Run once by migration v16 inside its transaction, together with transfers-schema.sql and
-- transfer-returns-schema.sql. No BEGIN/COMMIT here. Cloud account and backup identifiers live in
-- configuracion (nube.* keys), not in tables.

-- Email report settings of this installation: one row (id 1), columns named after
-- EmailReportSettings.
CREATE TABLE IF NOT EXISTS informes_config (
    id              INTEGER PRIMARY KEY CHECK (id = 1),
    enabled         INTEGER NOT NULL DEFAULT 0,
    client_id       TEXT,
    branch_id       TEXT,
    database_id     TEXT,
    business        TEXT,
    branch          TEXT,
    email           TEXT,
    primary_machine TEXT,
    weekly          INTEGER NOT NULL DEFAULT 0,
    cuts            INTEGER NOT NULL DEFAULT 1,
    daily           INTEGER NOT NULL DEFAULT 1,
    alerts          INTEGER NOT NULL DEFAULT 1,
    hour            INTEGER NOT NULL DEFAULT 8,
    last_day        TEXT,
    last_cut        INTEGER NOT NULL DEFAULT 0,
    last_week       TEXT
);

-- Queue and history of report emails (EmailReportHistory: tipo = Kind, periodo = Period,
-- estado = State, intentos = Attempts, error = LastError). Rows in 'pendiente' or 'aceptado' are
-- still to be sent; a restore moves them to 'cancelado' and clears contenido.
CREATE TABLE IF NOT EXISTS informes_envios (
    id        TEXT PRIMARY KEY,
    tipo      TEXT,
    periodo   TEXT,
    estado    TEXT NOT NULL DEFAULT 'pendiente',
    intentos  INTEGER NOT NULL DEFAULT 0,
    contenido TEXT,
    error     TEXT
);

-- A terminal's stock search relayed through the primary computer. vence is Unix seconds (UTC);
-- estado: 'nueva' -> 'leyendo' -> 'respuesta' or 'error'; respuesta is UTF-8 JSON or a message.
CREATE TABLE IF NOT EXISTS red_consultas_stock (
    id         TEXT PRIMARY KEY,
    usuario_id INTEGER NOT NULL,
    termino    TEXT NOT NULL,
    exacto     INTEGER NOT NULL DEFAULT 0,
    vence      INTEGER NOT NULL,
    estado     TEXT NOT NULL DEFAULT 'nueva',
    respuesta  TEXT
);
