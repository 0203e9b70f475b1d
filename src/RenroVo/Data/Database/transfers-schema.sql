-- Local transfer state, the outbox of pending operations and local receipts.

CREATE TABLE IF NOT EXISTS transfer_state (
    id INTEGER PRIMARY KEY,
    account_id TEXT,
    business_id TEXT,
    branch_id TEXT,
    database_id TEXT,
    device_id TEXT,
    generation INTEGER NOT NULL DEFAULT 0,
    epoch TEXT,
    enabled INTEGER NOT NULL DEFAULT 0,
    local_stock_sequence INTEGER NOT NULL DEFAULT 0,
    server_ack_sequence INTEGER NOT NULL DEFAULT 0,
    sync_cursor INTEGER NOT NULL DEFAULT 0,
    blocked_reason TEXT
);

CREATE TABLE IF NOT EXISTS transfer_outbox (
    id INTEGER PRIMARY KEY,
    operation_id TEXT NOT NULL UNIQUE,
    operation_type TEXT NOT NULL,
    document_id TEXT,
    receipt_id TEXT,
    payload TEXT,
    payload_hash TEXT,
    request_hash TEXT,
    local_sequence INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS transfer_receipts (
    id TEXT PRIMARY KEY,
    document_id TEXT,
    payload TEXT,
    payload_hash TEXT,
    phase TEXT,
    local_sequence INTEGER,
    user_id INTEGER
);
