-- ValtaVex schema for MariaDB (db_type=mysql). Tables and columns are the ones DbMysql's SQL uses;
-- types follow DbAccess.update(). Numbers are NOT NULL DEFAULT 0 because the readers int.Parse them.
-- Safe to load again: tables are created only when missing and seed rows are INSERT IGNORE.
--   mysql -uroot valtavex < db/schema.sql

SET NAMES utf8mb4;

CREATE TABLE IF NOT EXISTS t_version (
  `version` varchar(20) NOT NULL PRIMARY KEY
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
INSERT IGNORE INTO t_version(`version`) VALUES ('6.7');

-- 设备
CREATE TABLE IF NOT EXISTS t_device (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name varchar(50) NOT NULL DEFAULT '',
  serial varchar(20) NOT NULL DEFAULT '',
  type int NOT NULL DEFAULT 0,
  addIndex int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS mqtt_device (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  serial varchar(20) NOT NULL DEFAULT '',
  `password` varchar(20) NOT NULL DEFAULT '',
  source int NOT NULL DEFAULT 0,
  sourceid int NOT NULL DEFAULT 0,
  mac varchar(20) NOT NULL DEFAULT '',
  btkey varchar(50) NOT NULL DEFAULT '',
  btkey_type int NOT NULL DEFAULT 0,
  device_no int NOT NULL DEFAULT 0,
  ipaddress varchar(50) NOT NULL DEFAULT '',
  state int NOT NULL DEFAULT 0,
  lasttime int NOT NULL DEFAULT 0,
  add1 int NOT NULL DEFAULT 0,
  del1 int NOT NULL DEFAULT 0,
  add3 int NOT NULL DEFAULT 0,
  del3 int NOT NULL DEFAULT 0,
  lastadd1 int NOT NULL DEFAULT 0,
  lastdel1 int NOT NULL DEFAULT 0,
  KEY (serial)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- 未登记设备的在线状态
CREATE TABLE IF NOT EXISTS mqtt_device_other (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  serial varchar(20) NOT NULL DEFAULT '',
  state int NOT NULL DEFAULT 0,
  lasttime int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- 设备钥匙 (keyId is 8 upper-case hex digits)
CREATE TABLE IF NOT EXISTS mqtt_device_key (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  deviceId int NOT NULL DEFAULT 0,
  serial varchar(20) NOT NULL DEFAULT '',
  consumerId int NOT NULL DEFAULT 0,
  keyId varchar(20) NOT NULL DEFAULT '',
  keyType int NOT NULL DEFAULT 0,
  keyDate varchar(20) NOT NULL DEFAULT '',
  addTime int NOT NULL DEFAULT 0,
  addIndex int NOT NULL DEFAULT 0,
  startDate int NOT NULL DEFAULT 0,
  floorNo int NOT NULL DEFAULT 0,
  periodNo int NOT NULL DEFAULT 0,
  blacklist int NOT NULL DEFAULT 0,
  faceRegStatus int NOT NULL DEFAULT 0,
  KEY (serial, keyId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS mqtt_device_key_del (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  serial varchar(20) NOT NULL DEFAULT '',
  keyId varchar(20) NOT NULL DEFAULT '',
  keyType int NOT NULL DEFAULT 0,
  addTime int NOT NULL DEFAULT 0,
  addIndex int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- 设备上传的人员 (t=45) and checked members (t=59)
CREATE TABLE IF NOT EXISTS mqtt_device_key_up (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  serial varchar(20) NOT NULL DEFAULT '',
  keyId varchar(20) NOT NULL DEFAULT '',
  keyType int NOT NULL DEFAULT 0,
  keyDate varchar(20) NOT NULL DEFAULT '',
  floorNo int NOT NULL DEFAULT 0,
  periodNo int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS mqtt_device_key_check (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  serial varchar(20) NOT NULL DEFAULT '',
  keyId varchar(20) NOT NULL DEFAULT '',
  keyType int NOT NULL DEFAULT 0,
  keyDate varchar(20) NOT NULL DEFAULT '',
  floorNo int NOT NULL DEFAULT 0,
  periodNo int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- 钥匙名称 (keyType holds the MessageType)
CREATE TABLE IF NOT EXISTS mqtt_device_user_message (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  deviceId int NOT NULL DEFAULT 0,
  serial varchar(20) NOT NULL DEFAULT '',
  keyId varchar(20) NOT NULL DEFAULT '',
  keyType int NOT NULL DEFAULT 0,
  content varchar(100) NOT NULL DEFAULT '',
  addTime int NOT NULL DEFAULT 0,
  addIndex int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS mqtt_device_user_message_del (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  serial varchar(20) NOT NULL DEFAULT '',
  keyId varchar(20) NOT NULL DEFAULT '',
  keyType int NOT NULL DEFAULT 0,
  addTime int NOT NULL DEFAULT 0,
  addIndex int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- 刷卡记录: id must stay the first column (getNewOpenRecordId reads column 0 of select *)
CREATE TABLE IF NOT EXISTS mqtt_record (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  deviceId int NOT NULL DEFAULT 0,
  serial varchar(20) NOT NULL DEFAULT '',
  user_id int NOT NULL DEFAULT 0,
  cardno varchar(20) NOT NULL DEFAULT '',
  doorno int NOT NULL DEFAULT 0,
  `datetime` int NOT NULL DEFAULT 0,
  status int NOT NULL DEFAULT 0,
  is_deal int NOT NULL DEFAULT 0,
  KEY (serial),
  KEY (user_id, `datetime`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS mqtt_pic_record (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  deviceId int NOT NULL DEFAULT 0,
  serial varchar(20) NOT NULL DEFAULT '',
  keyId varchar(20) NOT NULL DEFAULT '',
  keyType int NOT NULL DEFAULT 0,
  recordTime int NOT NULL DEFAULT 0,
  addTime int NOT NULL DEFAULT 0,
  picName varchar(100) NOT NULL DEFAULT ''
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS mqtt_message (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  serial varchar(20) NOT NULL DEFAULT ''
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- MQTT 登录用户 (checked when mqtt_auth_enabled=true)
CREATE TABLE IF NOT EXISTS mqtt_user (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  username varchar(50) NOT NULL DEFAULT '',
  `password` varchar(50) NOT NULL DEFAULT ''
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS mqtt_qrcode (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  qrcode varchar(100) NOT NULL DEFAULT '',
  times int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- 部门: deleteAllConsumers inserts (1,0,'0',0,0) by position
CREATE TABLE IF NOT EXISTS t_group (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  f_GroupID int NOT NULL DEFAULT 0,
  f_GroupNO varchar(20) NOT NULL DEFAULT '',
  f_GroupName varchar(100) NOT NULL DEFAULT '',
  f_AddIndex int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
INSERT IGNORE INTO t_group VALUES (1,0,'0',0,0);

-- 人员: deleteAllConsumers inserts 17 values by position; the NULLs fall on the nullable columns.
-- remark is not used by the code; it fills position 12 of that insert.
CREATE TABLE IF NOT EXISTS t_consumer (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  f_ConsumerID int NOT NULL DEFAULT 0,
  f_ConsumerNO varchar(60) COLLATE utf8mb4_general_nopad_ci DEFAULT '',
  f_ConsumerName varchar(150) NOT NULL DEFAULT '',
  f_CardNO bigint NOT NULL DEFAULT 0,
  f_GroupID int NOT NULL DEFAULT 0,
  f_BeginYMD datetime NULL,
  f_EndYMD datetime NULL,
  f_AddIndex int NOT NULL DEFAULT 0,
  f_FacePic varchar(100) NULL,
  order_id int NOT NULL DEFAULT 0,
  remark varchar(100) NULL,
  arrange_id int NOT NULL DEFAULT 0,
  periodNo int NOT NULL DEFAULT 0,
  blacklist int NOT NULL DEFAULT 0,
  is_visitor int NOT NULL DEFAULT 0,
  mobile varchar(20) NULL,
  KEY (f_CardNO)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
INSERT IGNORE INTO t_consumer VALUES (1,0,'0','0',0,0,NULL,NULL,0,NULL,0,NULL,0,0,0,0,NULL);

-- 钥匙: deleteAllConsumers inserts 9 values by position
CREATE TABLE IF NOT EXISTS t_key (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  consumerId int NOT NULL DEFAULT 0,
  keyId varchar(20) NOT NULL DEFAULT '',
  keyType int NOT NULL DEFAULT 0,
  keyDate varchar(20) NOT NULL DEFAULT '',
  addTime int NOT NULL DEFAULT 0,
  addIndex int NOT NULL DEFAULT 0,
  startDate int NOT NULL DEFAULT 0,
  floorNo int NOT NULL DEFAULT 0,
  KEY (keyId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
INSERT IGNORE INTO t_key VALUES (1,0,'0',0,'0',0,0,0,0);

-- 通行时段: the periodNo=0 rows of t_period and t_period_del hold the addIndex counters
CREATE TABLE IF NOT EXISTS t_period (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  periodNo int NOT NULL DEFAULT 0,
  periodName varchar(50) NULL,
  nextPeriodNo int NOT NULL DEFAULT 0,
  dateStart varchar(10) NULL,
  dateEnd varchar(10) NULL,
  time1Start varchar(5) NULL,
  time1End varchar(5) NULL,
  time2Start varchar(5) NULL,
  time2End varchar(5) NULL,
  time3Start varchar(5) NULL,
  time3End varchar(5) NULL,
  weekDays varchar(15) NULL,
  monthTimes int NOT NULL DEFAULT 0,
  dayTimes int NOT NULL DEFAULT 0,
  time1Times int NOT NULL DEFAULT 0,
  time2Times int NOT NULL DEFAULT 0,
  time3Times int NOT NULL DEFAULT 0,
  addIndex int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
INSERT IGNORE INTO t_period(id,periodNo,addIndex) VALUES (1,0,0);

CREATE TABLE IF NOT EXISTS t_period_del (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  periodNo int NOT NULL DEFAULT 0,
  addIndex int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
INSERT IGNORE INTO t_period_del(id,periodNo,addIndex) VALUES (1,0,0);

-- 时段编号 1..254, used=1 when a period holds it
CREATE TABLE IF NOT EXISTS t_period_nos (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  periodNo int NOT NULL DEFAULT 0,
  used int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
INSERT IGNORE INTO t_period_nos(id,periodNo,used)
  WITH RECURSIVE n AS (SELECT 1 AS i UNION ALL SELECT i + 1 FROM n WHERE i < 254) SELECT i, i, 0 FROM n;

-- 身份证 (address and idcardNo are stored encrypted, base64)
CREATE TABLE IF NOT EXISTS t_idcard (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  consumerId int NOT NULL DEFAULT 0,
  name varchar(50) NULL,
  sex int NOT NULL DEFAULT 0,
  nation int NOT NULL DEFAULT 0,
  birthday varchar(10) NULL,
  address varchar(255) NULL,
  idcardNo varchar(100) NULL,
  idcardUID varchar(20) NULL,
  issueOffice varchar(50) NULL,
  expiresStart varchar(10) NULL,
  expiresEnd varchar(10) NULL,
  photo varchar(100) NULL,
  idType int NOT NULL DEFAULT 0,
  addTime int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- 考勤
CREATE TABLE IF NOT EXISTS t_att_config (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  late_normal int NOT NULL DEFAULT 0,
  late_completion int NOT NULL DEFAULT 0,
  late_completion_days float NOT NULL DEFAULT 0,
  leave_normal int NOT NULL DEFAULT 0,
  leave_completion int NOT NULL DEFAULT 0,
  leave_completion_days float NOT NULL DEFAULT 0,
  makeup_times int NOT NULL DEFAULT 0,
  overtime int NOT NULL DEFAULT 0,
  card_valid_time int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
INSERT IGNORE INTO t_att_config VALUES (1,5,60,0.5,5,60,0.5,2,30,30);

-- 班次 (work_hours and rest_times are int here: DbMysql binds and parses them as int)
CREATE TABLE IF NOT EXISTS t_att_order (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name varchar(50) NOT NULL DEFAULT '',
  times int NOT NULL DEFAULT 0,
  time1_start varchar(5) NULL,
  time1_earliest varchar(5) NULL,
  time1_end varchar(5) NULL,
  time1_latest varchar(5) NULL,
  time2_start varchar(5) NULL,
  time2_earliest varchar(5) NULL,
  time2_end varchar(5) NULL,
  time2_latest varchar(5) NULL,
  time3_start varchar(5) NULL,
  time3_earliest varchar(5) NULL,
  time3_end varchar(5) NULL,
  time3_latest varchar(5) NULL,
  work_hours int NOT NULL DEFAULT 0,
  rest_times int NOT NULL DEFAULT 0,
  rest_time1_start varchar(5) NULL,
  rest_time1_end varchar(5) NULL,
  rest_time2_start varchar(5) NULL,
  rest_time2_end varchar(5) NULL,
  rest_time3_start varchar(5) NULL,
  rest_time3_end varchar(5) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS t_att_arrange (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  order_id int NOT NULL DEFAULT 0,
  name varchar(50) NOT NULL DEFAULT '',
  workingday varchar(20) NULL,
  holiday text NULL,
  depart text NULL,
  employee text NULL,
  add_time int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- 节假日 (date_start / date_end in UTC seconds)
CREATE TABLE IF NOT EXISTS t_att_rest_day (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name varchar(50) NOT NULL DEFAULT '',
  date_start int NOT NULL DEFAULT 0,
  date_end int NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- 请假 (time_start / time_end in UTC seconds)
CREATE TABLE IF NOT EXISTS t_att_ask_leave (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_id int NOT NULL DEFAULT 0,
  type int NOT NULL DEFAULT 0,
  time_start int NOT NULL DEFAULT 0,
  time_end int NOT NULL DEFAULT 0,
  remark varchar(100) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- 日统计 (`leave` is a reserved word: backquote it in SQL)
CREATE TABLE IF NOT EXISTS t_att_result_day (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_id int NOT NULL DEFAULT 0,
  `date` varchar(10) NOT NULL DEFAULT '',
  order_id int NOT NULL DEFAULT 0,
  type int NOT NULL DEFAULT 0,
  times int NOT NULL DEFAULT 0,
  times_real int NOT NULL DEFAULT 0,
  time1_start varchar(5) NULL,
  time1_end varchar(5) NULL,
  time1_late int NOT NULL DEFAULT 0,
  time1_leave int NOT NULL DEFAULT 0,
  time1_start_completion float NOT NULL DEFAULT 0,
  time1_start_approval_id int NOT NULL DEFAULT 0,
  time1_end_completion float NOT NULL DEFAULT 0,
  time1_end_approval_id int NOT NULL DEFAULT 0,
  time2_start varchar(5) NULL,
  time2_end varchar(5) NULL,
  time2_late int NOT NULL DEFAULT 0,
  time2_leave int NOT NULL DEFAULT 0,
  time2_start_completion float NOT NULL DEFAULT 0,
  time2_start_approval_id int NOT NULL DEFAULT 0,
  time2_end_completion float NOT NULL DEFAULT 0,
  time2_end_approval_id int NOT NULL DEFAULT 0,
  time3_start varchar(5) NULL,
  time3_end varchar(5) NULL,
  time3_late int NOT NULL DEFAULT 0,
  time3_leave int NOT NULL DEFAULT 0,
  time3_start_completion float NOT NULL DEFAULT 0,
  time3_start_approval_id int NOT NULL DEFAULT 0,
  time3_end_completion float NOT NULL DEFAULT 0,
  time3_end_approval_id int NOT NULL DEFAULT 0,
  holiday_id int NOT NULL DEFAULT 0,
  late int NOT NULL DEFAULT 0,
  `leave` int NOT NULL DEFAULT 0,
  completion float NOT NULL DEFAULT 0,
  overtime int NOT NULL DEFAULT 0,
  overtime_start varchar(5) NULL,
  overtime_end varchar(5) NULL,
  makeup int NOT NULL DEFAULT 0,
  ask_leave int NOT NULL DEFAULT 0,
  ask_leave_times int NOT NULL DEFAULT 0,
  leave_in_lieu int NOT NULL DEFAULT 0,
  KEY (user_id, `date`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- 月统计
CREATE TABLE IF NOT EXISTS t_att_result_month (
  id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_id int NOT NULL DEFAULT 0,
  `month` varchar(7) NOT NULL DEFAULT '',
  work_days int NOT NULL DEFAULT 0,
  work_days_real int NOT NULL DEFAULT 0,
  late_times int NOT NULL DEFAULT 0,
  leave_times int NOT NULL DEFAULT 0,
  card_times int NOT NULL DEFAULT 0,
  lost_card_times int NOT NULL DEFAULT 0,
  ask_leave int NOT NULL DEFAULT 0,
  leave_in_lieu_times int NOT NULL DEFAULT 0,
  trip int NOT NULL DEFAULT 0,
  completion float NOT NULL DEFAULT 0,
  overtime int NOT NULL DEFAULT 0,
  KEY (user_id, `month`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
