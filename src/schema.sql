-- Tables the library's jobs need: history rows written by Common.HistoryRecord and the user
-- list read by DORLAFEN.User.
CREATE TABLE IF NOT EXISTS history (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  itemid INT UNSIGNED NOT NULL,
  type INT UNSIGNED NOT NULL,
  value TEXT,
  refvalue INT NOT NULL DEFAULT 0,
  daterecord DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY history_item (itemid, type)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS userlist (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(100) NOT NULL,
  password VARCHAR(100),
  roles VARCHAR(255),
  initials VARCHAR(10),
  phone VARCHAR(50),
  email VARCHAR(255)
) DEFAULT CHARSET=utf8mb4;
