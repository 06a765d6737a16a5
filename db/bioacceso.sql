-- Tables MysqlAdapter writes and reads. Loaded by the start script and by the tests.
CREATE TABLE IF NOT EXISTS empleados (
  id INT UNSIGNED NOT NULL PRIMARY KEY,      -- cedula
  id_equipos INT UNSIGNED NOT NULL,          -- user ID on the terminals
  nombre VARCHAR(100) NOT NULL DEFAULT '',
  KEY id_equipos (id_equipos)
);

CREATE TABLE IF NOT EXISTS dispositivos (
  id INT UNSIGNED NOT NULL PRIMARY KEY,
  nombre VARCHAR(100) NOT NULL DEFAULT '',
  online BOOLEAN NOT NULL DEFAULT FALSE,
  registros INT NOT NULL DEFAULT 0,
  usuarios_registrados INT NOT NULL DEFAULT 0,
  ultimo_scan DATETIME NULL                  -- NULL before the first scan
);

CREATE TABLE IF NOT EXISTS registros (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  dispositivo INT UNSIGNED NOT NULL,
  empleado INT UNSIGNED NOT NULL,
  cedula INT NOT NULL,                       -- -1 when the user is not in empleados
  hora DATETIME NOT NULL,
  entrada INT NOT NULL,
  forma INT NOT NULL,
  UNIQUE KEY registro (dispositivo, empleado, hora)
);
