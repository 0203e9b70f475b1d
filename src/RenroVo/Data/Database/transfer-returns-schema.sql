-- Local record of transfer returns.

CREATE TABLE IF NOT EXISTS transfer_returns (
    id TEXT PRIMARY KEY,
    document_id TEXT,
    receipt_id TEXT,
    payload TEXT,
    payload_hash TEXT,
    phase TEXT,
    local_sequence INTEGER,
    user_id INTEGER
);
