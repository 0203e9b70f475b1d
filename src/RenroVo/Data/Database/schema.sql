-- Esquema base de Mi Carnicería. Corre en cada arranque, antes de las migraciones:
-- solo CREATE TABLE IF NOT EXISTS e INSERT OR IGNORE. Los importes van como TEXT.

CREATE TABLE IF NOT EXISTS roles (
    id INTEGER PRIMARY KEY,
    nombre TEXT NOT NULL,
    descripcion TEXT
);

CREATE TABLE IF NOT EXISTS permisos (
    id INTEGER PRIMARY KEY,
    clave TEXT NOT NULL UNIQUE,
    descripcion TEXT
);

CREATE TABLE IF NOT EXISTS rol_permisos (
    rol_id INTEGER NOT NULL,
    permiso_id INTEGER NOT NULL,
    PRIMARY KEY (rol_id, permiso_id)
);

CREATE TABLE IF NOT EXISTS usuarios (
    id INTEGER PRIMARY KEY,
    nombre TEXT NOT NULL,
    nombre_usuario TEXT NOT NULL UNIQUE,
    password_hash TEXT,
    salt TEXT,
    pin_hash TEXT,
    rol_id INTEGER NOT NULL,
    activo INTEGER NOT NULL DEFAULT 1,
    fecha_creacion TEXT,
    intentos_fallidos INTEGER NOT NULL DEFAULT 0,
    bloqueado_hasta TEXT
);

-- Overrides por usuario: permitido 1 concede, 0 niega.
CREATE TABLE IF NOT EXISTS usuario_permisos (
    usuario_id INTEGER NOT NULL,
    permiso_id INTEGER NOT NULL,
    permitido INTEGER NOT NULL,
    PRIMARY KEY (usuario_id, permiso_id)
);

CREATE TABLE IF NOT EXISTS configuracion (
    id INTEGER PRIMARY KEY,
    clave TEXT NOT NULL UNIQUE,
    valor TEXT
);

CREATE TABLE IF NOT EXISTS auditoria (
    id INTEGER PRIMARY KEY,
    usuario_id INTEGER,
    accion TEXT,
    entidad TEXT,
    entidad_id TEXT,
    detalle TEXT,
    fecha TEXT
);

CREATE TABLE IF NOT EXISTS categorias (
    id INTEGER PRIMARY KEY,
    nombre TEXT NOT NULL,
    activo INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS productos (
    id INTEGER PRIMARY KEY,
    codigo_barras TEXT,
    clave TEXT,
    nombre TEXT NOT NULL,
    categoria_id INTEGER,
    costo TEXT NOT NULL DEFAULT '0',
    precio_venta TEXT NOT NULL DEFAULT '0',
    precio_mayoreo TEXT,
    existencia TEXT NOT NULL DEFAULT '0',
    stock_minimo TEXT NOT NULL DEFAULT '0',
    unidad TEXT NOT NULL DEFAULT 'pieza',
    dias_caducidad INTEGER NOT NULL DEFAULT 0,
    imagen_path TEXT,
    activo INTEGER NOT NULL DEFAULT 1,
    fecha_creacion TEXT,
    fecha_modificacion TEXT
);

CREATE TABLE IF NOT EXISTS promociones (
    id INTEGER PRIMARY KEY,
    nombre TEXT,
    producto_id INTEGER NOT NULL,
    precio_promo TEXT NOT NULL DEFAULT '0',
    activa INTEGER NOT NULL DEFAULT 1,
    desde TEXT,
    hasta TEXT
);

CREATE TABLE IF NOT EXISTS inventario_movimientos (
    id INTEGER PRIMARY KEY,
    producto_id INTEGER NOT NULL,
    tipo TEXT NOT NULL,
    cantidad TEXT NOT NULL DEFAULT '0',
    existencia_resultante TEXT NOT NULL DEFAULT '0',
    motivo TEXT,
    referencia TEXT,
    usuario_id INTEGER,
    fecha TEXT
);

CREATE TABLE IF NOT EXISTS caja_sesiones (
    id INTEGER PRIMARY KEY,
    usuario_id INTEGER NOT NULL,
    fecha_apertura TEXT,
    monto_inicial TEXT NOT NULL DEFAULT '0',
    fecha_cierre TEXT,
    estado TEXT NOT NULL DEFAULT 'abierta'
);

CREATE TABLE IF NOT EXISTS movimientos_caja (
    id INTEGER PRIMARY KEY,
    caja_sesion_id INTEGER NOT NULL,
    tipo TEXT NOT NULL,
    monto TEXT NOT NULL DEFAULT '0',
    motivo TEXT,
    usuario_id INTEGER,
    fecha TEXT
);

CREATE TABLE IF NOT EXISTS cortes_caja (
    id INTEGER PRIMARY KEY,
    caja_sesion_id INTEGER NOT NULL,
    fecha TEXT,
    total_ventas TEXT NOT NULL DEFAULT '0',
    total_efectivo TEXT NOT NULL DEFAULT '0',
    total_tarjeta TEXT NOT NULL DEFAULT '0',
    total_transferencia TEXT NOT NULL DEFAULT '0',
    efectivo_esperado TEXT NOT NULL DEFAULT '0',
    efectivo_real TEXT NOT NULL DEFAULT '0',
    diferencia TEXT NOT NULL DEFAULT '0',
    usuario_id INTEGER
);

CREATE TABLE IF NOT EXISTS clientes (
    id INTEGER PRIMARY KEY,
    nombre TEXT NOT NULL,
    telefono TEXT,
    correo TEXT,
    notas TEXT,
    limite_credito TEXT NOT NULL DEFAULT '0',
    activo INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS ventas (
    id INTEGER PRIMARY KEY,
    folio TEXT,
    fecha TEXT,
    usuario_id INTEGER NOT NULL,
    caja_sesion_id INTEGER,
    subtotal TEXT NOT NULL DEFAULT '0',
    descuento TEXT NOT NULL DEFAULT '0',
    impuesto TEXT NOT NULL DEFAULT '0',
    total TEXT NOT NULL DEFAULT '0',
    estado TEXT NOT NULL DEFAULT 'completada',
    motivo_cancelacion TEXT,
    usuario_cancela_id INTEGER,
    cliente_id INTEGER
);

CREATE TABLE IF NOT EXISTS detalle_ventas (
    id INTEGER PRIMARY KEY,
    venta_id INTEGER NOT NULL,
    producto_id INTEGER,
    descripcion TEXT,
    cantidad TEXT NOT NULL DEFAULT '0',
    precio_unitario TEXT NOT NULL DEFAULT '0',
    costo_unitario TEXT NOT NULL DEFAULT '0',
    descuento TEXT NOT NULL DEFAULT '0',
    subtotal TEXT NOT NULL DEFAULT '0'
);

CREATE TABLE IF NOT EXISTS pagos_venta (
    id INTEGER PRIMARY KEY,
    venta_id INTEGER NOT NULL,
    metodo TEXT NOT NULL,
    monto TEXT NOT NULL DEFAULT '0'
);

CREATE TABLE IF NOT EXISTS cuenta_movimientos (
    id INTEGER PRIMARY KEY,
    cliente_id INTEGER NOT NULL,
    fecha TEXT,
    tipo TEXT NOT NULL,
    monto TEXT NOT NULL DEFAULT '0',
    venta_id INTEGER,
    metodo TEXT,
    caja_sesion_id INTEGER,
    usuario_id INTEGER,
    nota TEXT
);

CREATE TABLE IF NOT EXISTS proveedores (
    id INTEGER PRIMARY KEY,
    nombre TEXT NOT NULL,
    contacto TEXT,
    telefono TEXT,
    direccion TEXT,
    notas TEXT,
    activo INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS compras (
    id INTEGER PRIMARY KEY,
    proveedor_id INTEGER,
    fecha TEXT,
    total TEXT NOT NULL DEFAULT '0',
    usuario_id INTEGER,
    nota TEXT
);

CREATE TABLE IF NOT EXISTS detalle_compras (
    id INTEGER PRIMARY KEY,
    compra_id INTEGER NOT NULL,
    producto_id INTEGER NOT NULL,
    cantidad TEXT NOT NULL DEFAULT '0',
    costo_unitario TEXT NOT NULL DEFAULT '0',
    subtotal TEXT NOT NULL DEFAULT '0'
);

CREATE TABLE IF NOT EXISTS despieces (
    id INTEGER PRIMARY KEY,
    fecha TEXT,
    producto_origen_id INTEGER NOT NULL,
    producto_origen TEXT,
    cantidad_origen TEXT NOT NULL DEFAULT '0',
    costo_origen TEXT NOT NULL DEFAULT '0',
    cantidad_salida TEXT NOT NULL DEFAULT '0',
    merma TEXT NOT NULL DEFAULT '0',
    usuario_id INTEGER,
    nota TEXT,
    proveedor_id INTEGER,
    estado TEXT NOT NULL DEFAULT 'registrado',
    motivo_cancelacion TEXT,
    usuario_cancela_id INTEGER,
    fecha_cancelacion TEXT
);

CREATE TABLE IF NOT EXISTS despiece_salidas (
    id INTEGER PRIMARY KEY,
    despiece_id INTEGER NOT NULL,
    producto_id INTEGER NOT NULL,
    producto_nombre TEXT,
    cantidad TEXT NOT NULL DEFAULT '0',
    precio_venta TEXT NOT NULL DEFAULT '0',
    costo_asignado TEXT NOT NULL DEFAULT '0',
    costo_unitario TEXT NOT NULL DEFAULT '0',
    costo_anterior TEXT NOT NULL DEFAULT '0'
);

CREATE TABLE IF NOT EXISTS pendientes (
    id INTEGER PRIMARY KEY,
    numero INTEGER,
    usuario_id INTEGER NOT NULL,
    fecha TEXT,
    etiqueta TEXT,
    descuento_general TEXT NOT NULL DEFAULT '0'
);

-- VentaRepository borra el pendiente cobrado; sus líneas se van con él.
CREATE TABLE IF NOT EXISTS pendientes_detalle (
    id INTEGER PRIMARY KEY,
    pendiente_id INTEGER NOT NULL REFERENCES pendientes(id) ON DELETE CASCADE,
    producto_id INTEGER,
    codigo_barras TEXT,
    descripcion TEXT,
    cantidad TEXT NOT NULL DEFAULT '0',
    precio_unitario TEXT NOT NULL DEFAULT '0',
    precio_normal TEXT NOT NULL DEFAULT '0',
    precio_mayoreo TEXT,
    mayoreo INTEGER NOT NULL DEFAULT 0,
    es_promocion INTEGER NOT NULL DEFAULT 0,
    descuento TEXT NOT NULL DEFAULT '0',
    unidad TEXT,
    imagen_path TEXT,
    producto_fecha_modificacion TEXT
);

-- Roles: 1 administra todo; 3 es el de los usuarios nuevos (cajero, sin permisos sensibles).
INSERT OR IGNORE INTO roles (id, nombre, descripcion) VALUES (1, 'Administrador', 'Acceso completo al sistema');
INSERT OR IGNORE INTO roles (id, nombre, descripcion) VALUES (2, 'Supervisor', 'Sin permisos asignados de inicio');
INSERT OR IGNORE INTO roles (id, nombre, descripcion) VALUES (3, 'Cajero', 'Ventas y caja propia');

INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('traspasos.ver', 'Ver traspasos entre sucursales');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('traspasos.devolver', 'Devolver traspasos');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('traspasos.enviar', 'Enviar traspasos');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('traspasos.recibir', 'Recibir traspasos');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('traspasos.configurar', 'Configurar traspasos');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('venta.cancelar', 'Cancelar o devolver ventas');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('venta.descuento', 'Aplicar descuentos');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('venta.credito', 'Vender a crédito (fiado)');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('productos.administrar', 'Administrar productos, categorías y promociones');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('producto.eliminar', 'Eliminar productos');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('inventario.ajustar', 'Ajustar inventario y despiezar');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('caja.salida', 'Registrar salidas de caja');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('caja.corte', 'Realizar corte de caja');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('usuarios.administrar', 'Administrar usuarios');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('configuracion.editar', 'Editar configuración');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('reportes.ver', 'Ver reportes');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('respaldo.administrar', 'Administrar respaldos');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('compras.administrar', 'Registrar compras');
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES ('proveedores.administrar', 'Administrar proveedores');

INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id) SELECT 1, id FROM permisos;

-- El valor es el número del siguiente folio.
INSERT OR IGNORE INTO configuracion (clave, valor) VALUES ('folio.consecutivo', '1');
INSERT OR IGNORE INTO configuracion (clave, valor) VALUES ('sistema.producto', 'renrovo-pos');
