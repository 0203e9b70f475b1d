-- Servicios en línea: informes por correo, equipos de la red y accesos por correo.
-- Lo carga la migración a la versión 10 dentro de su transacción.

CREATE TABLE IF NOT EXISTS informes_config (
    id INTEGER PRIMARY KEY,
    clave TEXT NOT NULL UNIQUE,
    valor TEXT
);

CREATE TABLE IF NOT EXISTS informes_envios (
    id INTEGER PRIMARY KEY,
    fecha TEXT,
    estado TEXT NOT NULL DEFAULT 'pendiente',
    contenido TEXT,
    error TEXT
);

CREATE TABLE IF NOT EXISTS red_equipos (
    id INTEGER PRIMARY KEY,
    equipo TEXT,
    nombre TEXT,
    fecha TEXT
);

CREATE TABLE IF NOT EXISTS access_accounts (
    id INTEGER PRIMARY KEY,
    user_id INTEGER NOT NULL,
    account_id TEXT NOT NULL,
    certificate TEXT,
    defer_until TEXT,
    username TEXT,
    email TEXT
);

CREATE TABLE IF NOT EXISTS access_requests (
    id TEXT PRIMARY KEY,
    user_id INTEGER NOT NULL,
    kind TEXT NOT NULL,
    context_json TEXT,
    email TEXT,
    credential TEXT,
    certificate TEXT,
    expires INTEGER NOT NULL DEFAULT 0,
    machine TEXT
);

-- Códigos de emergencia de un correo verificado: solo su hash; used_at marca el uso único.
CREATE TABLE IF NOT EXISTS access_emergency_codes (
    id INTEGER PRIMARY KEY,
    user_id INTEGER NOT NULL,
    code_hash TEXT NOT NULL UNIQUE,
    used_at TEXT
);

-- Avisos de cambio de contraseña (reset/receipt) en espera de conexión.
CREATE TABLE IF NOT EXISTS access_notifications (
    id INTEGER PRIMARY KEY,
    body TEXT NOT NULL,
    created TEXT
);
