-- Mi Veterinaria: local state of cloud transfers between branches (transfers v2, TransferService).
-- Run once by migration v16 inside its transaction. Columns are named after TransferLocalState,
-- TransferOutboxEntry and TransferLocalReceipt (Dapper maps snake_case to PascalCase). The legacy
-- traspasos / traspaso_items tables of migration v13 are separate.

-- This branch's link to the transfer service: one row (id 1).
CREATE TABLE IF NOT EXISTS transfer_state (
    id                   INTEGER PRIMARY KEY CHECK (id = 1),
    account_id           TEXT,
    business_id          TEXT,
    branch_id            TEXT,
    database_id          TEXT,
    device_id            TEXT,
    generation           INTEGER NOT NULL DEFAULT 0,
    epoch                TEXT,
    enabled              INTEGER NOT NULL DEFAULT 0,
    local_stock_sequence INTEGER NOT NULL DEFAULT 0,
    server_ack_sequence  INTEGER NOT NULL DEFAULT 0,
    sync_cursor          INTEGER NOT NULL DEFAULT 0,
    blocked_reason       TEXT
);

INSERT OR IGNORE INTO transfer_state (id) VALUES (1);

-- Operations not yet acknowledged by the server. payload is the encoded request, checked against
-- payload_hash when read back.
CREATE TABLE IF NOT EXISTS transfer_outbox (
    operation_id   TEXT PRIMARY KEY,
    operation_type TEXT NOT NULL,
    document_id    TEXT,
    receipt_id     TEXT,
    payload        TEXT NOT NULL,
    payload_hash   TEXT NOT NULL,
    request_hash   TEXT,
    local_sequence INTEGER NOT NULL DEFAULT 0
);

-- Receipts of incoming transfer documents; payload is an encoded TransferReceiptRequest.
CREATE TABLE IF NOT EXISTS transfer_receipts (
    id             TEXT PRIMARY KEY,
    document_id    TEXT NOT NULL,
    payload        TEXT NOT NULL,
    payload_hash   TEXT NOT NULL,
    phase          TEXT,
    local_sequence INTEGER,
    user_id        INTEGER NOT NULL
);
