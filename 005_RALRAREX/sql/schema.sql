-- RALRAREX's own tables and stored procedures for MariaDB/MySQL: the Log writers and reader, and OTP.
-- Parameters carry DBM's MySQL prefix "p" before the property names the callers pass; outputs are
-- what the callers read (sp_LogError_Insert returns the new log's ID in the output ID).

CREATE TABLE IF NOT EXISTS LogHistory (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  LogContent TEXT,
  ObjectGUID CHAR(36),
  FuncId INT NOT NULL DEFAULT 0,
  UserID VARCHAR(36),
  IP VARCHAR(64),
  CreateDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY IX_LogHistory_ObjectGUID (ObjectGUID)
);

CREATE TABLE IF NOT EXISTS LogActivity (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  LogContent TEXT,
  ObjectGUID VARCHAR(36),
  UserID VARCHAR(36),
  IP VARCHAR(64),
  CreateDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS LogError (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  LogContent TEXT,
  TypeLog INT NOT NULL DEFAULT 0,
  StatusId INT NOT NULL DEFAULT 0,
  ProcessContent TEXT,
  IsProcessed BIT NOT NULL DEFAULT 0,
  CreateDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS ConfirmOTP (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  UserID BIGINT NOT NULL DEFAULT 0,
  PhoneNumber VARCHAR(20),
  OTP VARCHAR(10),
  OTPExpriedDate DATETIME,
  Type INT NOT NULL DEFAULT 0,
  CreateDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  IP VARCHAR(64),
  NDSMS VARCHAR(1000),
  Status INT NOT NULL DEFAULT 0,
  KEY IX_ConfirmOTP_PhoneNumber (PhoneNumber),
  KEY IX_ConfirmOTP_UserID (UserID)
);

DELIMITER //

CREATE OR REPLACE PROCEDURE sp_LogHistory_Insert(IN pLogContent TEXT, IN pObjectGUID VARCHAR(36), IN pFuncId INT, IN pUserID VARCHAR(36), IN pIP VARCHAR(64))
BEGIN
  INSERT INTO LogHistory (LogContent, ObjectGUID, FuncId, UserID, IP) VALUES (pLogContent, pObjectGUID, IFNULL(pFuncId, 0), pUserID, pIP);
END //

-- UserID is numeric in the row class; a GUID user reads as 0.
CREATE OR REPLACE PROCEDURE sp_LogHistory_ReadByObjectGUID(IN pObjectGUID VARCHAR(36))
BEGIN
  SELECT ID, CreateDate, IP, CASE WHEN UserID REGEXP '^[0-9]+$' THEN CAST(UserID AS SIGNED) ELSE 0 END AS UserID,
         ObjectGUID, LogContent, FuncId, ROW_NUMBER() OVER (ORDER BY CreateDate, ID) AS STT, NULL AS UserName
  FROM LogHistory WHERE ObjectGUID = pObjectGUID ORDER BY CreateDate, ID;
END //

CREATE OR REPLACE PROCEDURE sp_LogActivity_Insert(IN pLogContent TEXT, IN pObjectGUID VARCHAR(36), IN pUserID VARCHAR(36), IN pIP VARCHAR(64))
BEGIN
  INSERT INTO LogActivity (LogContent, ObjectGUID, UserID, IP) VALUES (pLogContent, pObjectGUID, pUserID, pIP);
END //

CREATE OR REPLACE PROCEDURE sp_LogError_Insert(IN pLogContent TEXT, IN pTypeLog INT, OUT ID BIGINT)
BEGIN
  INSERT INTO LogError (LogContent, TypeLog) VALUES (pLogContent, IFNULL(pTypeLog, 0));
  SET ID = LAST_INSERT_ID();
END //

CREATE OR REPLACE PROCEDURE usp_ConfirmOTP_GetOneByPhoneNumber(IN pPhoneNumber VARCHAR(20))
BEGIN
  SELECT * FROM ConfirmOTP WHERE PhoneNumber = pPhoneNumber ORDER BY CreateDate DESC, ID DESC LIMIT 1;
END //

CREATE OR REPLACE PROCEDURE usp_ConfirmOTP_GetOneByUserId(IN pUserID BIGINT)
BEGIN
  SELECT * FROM ConfirmOTP WHERE UserID = pUserID ORDER BY CreateDate DESC, ID DESC LIMIT 1;
END //

CREATE OR REPLACE PROCEDURE usp_ConfirmOTP_Insert(IN pUserID BIGINT, IN pPhoneNumber VARCHAR(20), IN pOTP VARCHAR(10), IN pOTPExpriedDate DATETIME,
  IN ptype INT, IN pIP VARCHAR(64), IN pNDSMS VARCHAR(1000))
BEGIN
  INSERT INTO ConfirmOTP (UserID, PhoneNumber, OTP, OTPExpriedDate, Type, IP, NDSMS)
  VALUES (pUserID, NULLIF(pPhoneNumber, ''), pOTP, pOTPExpriedDate, ptype, pIP, pNDSMS);
END //

-- The newest unconfirmed code sent to the phone; the caller compares the code itself.
CREATE OR REPLACE PROCEDURE usp_ConfirmOTP_ConfirmOTP(IN pPhoneNumber VARCHAR(20), IN pOTP VARCHAR(10), IN ptype INT)
BEGIN
  SELECT * FROM ConfirmOTP WHERE PhoneNumber = pPhoneNumber AND Type = ptype AND Status = 0
  ORDER BY CreateDate DESC, ID DESC LIMIT 1;
END //

-- The newest unconfirmed code of the user that matches, so a wrong code finds nothing.
CREATE OR REPLACE PROCEDURE usp_ConfirmOTP_ByUserID(IN pUserID BIGINT, IN pOTP VARCHAR(10), IN ptype INT)
BEGIN
  SELECT * FROM ConfirmOTP WHERE UserID = pUserID AND OTP = pOTP AND Type = ptype AND Status = 0
  ORDER BY CreateDate DESC, ID DESC LIMIT 1;
END //

CREATE OR REPLACE PROCEDURE usp_ConfirmOTP_UpdateStatus(IN pID BIGINT, IN pphoneNumber VARCHAR(20), IN ptype INT)
BEGIN
  UPDATE ConfirmOTP SET Status = 1 WHERE ID = pID;
END //

DELIMITER ;

-- BruteForceGuard's failure log, written when it is set to log to the database.
CREATE TABLE IF NOT EXISTS BruteForceGuardLog (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  IP VARCHAR(64),
  Message TEXT,
  CreateDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

DELIMITER //

-- Column names (lower case) and primary-key columns that DBM_Mysql's bulk merge and delete read.
CREATE OR REPLACE PROCEDURE sp_columnname(IN pDbName VARCHAR(64), IN pTableName VARCHAR(64))
BEGIN
  SELECT LOWER(COLUMN_NAME) AS column_name FROM information_schema.COLUMNS
  WHERE TABLE_SCHEMA = pDbName AND TABLE_NAME = pTableName ORDER BY ORDINAL_POSITION;
END //

CREATE OR REPLACE PROCEDURE sp_columnkey(IN pDbName VARCHAR(64), IN pTableName VARCHAR(64))
BEGIN
  SELECT LOWER(COLUMN_NAME) AS column_name FROM information_schema.COLUMNS
  WHERE TABLE_SCHEMA = pDbName AND TABLE_NAME = pTableName AND COLUMN_KEY = 'PRI' ORDER BY ORDINAL_POSITION;
END //

-- BruteForceGuard writes each failure here when it is set to log to the database.
CREATE OR REPLACE PROCEDURE sp_BruteForceGuard_Insert(IN pIP VARCHAR(64), IN pMessage TEXT)
BEGIN
  INSERT INTO BruteForceGuardLog (IP, Message) VALUES (pIP, pMessage);
END //

DELIMITER ;
