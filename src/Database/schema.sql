-- The TPV database, its user (App.config's connection string) and its table of pending remote operations.
CREATE DATABASE IF NOT EXISTS tpv;
CREATE USER IF NOT EXISTS 'tpv'@'localhost' IDENTIFIED BY 'tpv';
GRANT ALL ON tpv.* TO 'tpv'@'localhost';
CREATE TABLE IF NOT EXISTS tpv.remote_operations (
    id INT AUTO_INCREMENT PRIMARY KEY,
    url VARCHAR(255) NOT NULL,
    post TEXT NOT NULL,
    result_text TEXT NOT NULL DEFAULT '',
    retries INT NOT NULL DEFAULT 0,
    done BOOLEAN NOT NULL DEFAULT FALSE,
    updated_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
