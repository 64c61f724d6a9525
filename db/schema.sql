-- The database of spoiled batches and tank explosions, and the user the simulator connects as
-- (the connection string in src/App.config).
CREATE DATABASE IF NOT EXISTS `calsaza.net` CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'calsaza'@'localhost' IDENTIFIED BY 'calsaza';
CREATE USER IF NOT EXISTS 'calsaza'@'127.0.0.1' IDENTIFIED BY 'calsaza';
GRANT SELECT, INSERT, UPDATE, DELETE ON `calsaza.net`.* TO 'calsaza'@'localhost', 'calsaza'@'127.0.0.1';

USE `calsaza.net`;

CREATE TABLE IF NOT EXISTS `batch_failures` (
  `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `identifier` TEXT,
  `station_no` TEXT,
  `timestamp` DATETIME
);

CREATE TABLE IF NOT EXISTS `explosions` (
  `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `identifier` TEXT,
  `station_no` TEXT,
  `timestamp` DATETIME
);
