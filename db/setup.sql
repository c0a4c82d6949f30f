-- 创建数据库和App.config中db_string使用的账号
CREATE DATABASE IF NOT EXISTS valtavex CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'valtavex'@'localhost' IDENTIFIED BY 'valtavex';
CREATE USER IF NOT EXISTS 'valtavex'@'127.0.0.1' IDENTIFIED BY 'valtavex';
GRANT ALL ON valtavex.* TO 'valtavex'@'localhost';
GRANT ALL ON valtavex.* TO 'valtavex'@'127.0.0.1';
