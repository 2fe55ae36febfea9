-- The database that MainWindow.xaml.cs reads and writes. Load it once: mysql -uroot < src/cuerpovoluntarios.sql
CREATE DATABASE cuerpovoluntarios CHARACTER SET utf8mb4;
USE cuerpovoluntarios;

CREATE TABLE users (
  id INT AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(100) NOT NULL,
  username VARCHAR(50) NOT NULL,
  admin TINYINT(1) NOT NULL DEFAULT 0,
  enabled TINYINT(1) NOT NULL DEFAULT 1,
  created_date DATETIME
);

CREATE TABLE user_log (
  id INT AUTO_INCREMENT PRIMARY KEY,
  user INT NOT NULL,
  comment TEXT NOT NULL,
  date DATETIME NOT NULL
);

-- caucho_contrato_id is 0 while the caucho is free.
CREATE TABLE cauchos (
  id INT AUTO_INCREMENT PRIMARY KEY,
  num_caucho INT NOT NULL,
  caucho_contrato_id INT NOT NULL DEFAULT 0
);

CREATE TABLE caucho_contrato (
  id INT AUTO_INCREMENT PRIMARY KEY,
  id_caucho INT NOT NULL,
  user INT NOT NULL,
  paciente VARCHAR(100) NOT NULL,
  telefono VARCHAR(50) NOT NULL,
  habitacion VARCHAR(50) NOT NULL,
  comment TEXT NOT NULL,
  fecha_entrega DATETIME
);

CREATE TABLE cauchos_log (
  id INT AUTO_INCREMENT PRIMARY KEY,
  id_contrato INT NOT NULL,
  user INT NOT NULL,
  donativo DECIMAL(10,2) NOT NULL,
  comment TEXT NOT NULL,
  fecha DATETIME
);

DELIMITER //
CREATE PROCEDURE InsertContratoNuevo(IN cauchoID INT, IN userID INT, IN paciente VARCHAR(100), IN telefono VARCHAR(50),
  IN habitacion VARCHAR(50), IN comment TEXT, IN fecha_entrega DATETIME, OUT ContractID INT)
BEGIN
  INSERT INTO caucho_contrato (id_caucho, user, paciente, telefono, habitacion, comment, fecha_entrega)
    VALUES (cauchoID, userID, paciente, telefono, habitacion, comment, fecha_entrega);
  SET ContractID = LAST_INSERT_ID();
END //
DELIMITER ;

-- The first volunteer: log in with "admin" and add the others in Administracion.
INSERT INTO users (name, username, admin, enabled, created_date) VALUES ('Administrador', 'admin', 1, 1, NOW());
