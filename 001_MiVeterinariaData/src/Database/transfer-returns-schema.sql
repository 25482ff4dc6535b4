-- Mi Veterinaria: local state of returns of received cloud transfers (routes returns/options,
-- returns/reserve and returns/cancel; permission traspasos.devolver).
-- Run once by migration v16 inside its transaction, after transfers-schema.sql. A return is kept
-- like a receipt: its encoded request, the hash that guards it, and its phase. id is the
-- 32-hex-digit return id used in returns/options/{id}.
CREATE TABLE IF NOT EXISTS transfer_returns (
    id             TEXT PRIMARY KEY,
    document_id    TEXT NOT NULL,
    payload        TEXT NOT NULL,
    payload_hash   TEXT NOT NULL,
    phase          TEXT,
    local_sequence INTEGER,
    user_id        INTEGER NOT NULL
);
