-- Databáze a uživatel pro testy (tests/run.sh): databáze adt, uživatel adt/adt na localhost, schéma vas.
CREATE DATABASE IF NOT EXISTS adt;
CREATE USER IF NOT EXISTS 'adt'@'localhost' IDENTIFIED BY 'adt';
CREATE USER IF NOT EXISTS 'adt'@'127.0.0.1' IDENTIFIED BY 'adt';
GRANT ALL PRIVILEGES ON adt.* TO 'adt'@'localhost';
GRANT ALL PRIVILEGES ON adt.* TO 'adt'@'127.0.0.1';
GRANT ALL PRIVILEGES ON vas.* TO 'adt'@'localhost';
GRANT ALL PRIVILEGES ON vas.* TO 'adt'@'127.0.0.1';
FLUSH PRIVILEGES;
DROP DATABASE IF EXISTS vas;
SOURCE src/Database/vas.sql;
