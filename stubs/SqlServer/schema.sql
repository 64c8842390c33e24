-- Schema of the SQL Server stand-in's database, run when the database file is new. The
-- procedures the project calls are rows of Procedures: their SQL, one statement a line.

-- Directory database
CREATE TABLE fwtSystemSetting (SystemSettingID INTEGER PRIMARY KEY, SettingName NVARCHAR(100), SettingGroup NVARCHAR(100), SettingType NVARCHAR(20), SettingValue NVARCHAR(255));
CREATE TABLE fwtUser (HostUserID BIGINT PRIMARY KEY, UserName NVARCHAR(100));

-- Session database
CREATE TABLE fwtSession (TicketID NVARCHAR(64) PRIMARY KEY, CreationDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE fwtSessionData (TicketID NVARCHAR(64) NOT NULL, VariableName NVARCHAR(100) NOT NULL, Value NVARCHAR(4000));

-- User database: the two views named in the configuration file's user DB section
CREATE TABLE vwUsers (idUser INTEGER PRIMARY KEY, strFirstName NVARCHAR(100), strLastName NVARCHAR(100));
CREATE TABLE vwUserParameters (idUser INTEGER NOT NULL, strKey NVARCHAR(100) NOT NULL, strValue NVARCHAR(4000));

CREATE TABLE Procedures (Name NVARCHAR(128) PRIMARY KEY, Body NVARCHAR(4000) NOT NULL);

INSERT INTO Procedures VALUES ('fwupDirectorySystemSettingGet',
'SELECT SystemSettingID, SettingName, SettingGroup, SettingType, SettingValue FROM fwtSystemSetting WHERE SystemSettingID = @SystemSettingID');

-- Sessions created more than @idleTime minutes ago go; the session data of every ticket no
-- longer in fwtSession comes back, ordered by ticket, and goes too.
INSERT INTO Procedures VALUES ('fwupCleanCache',
'DELETE FROM fwtSession WHERE julianday(CreationDate) < julianday(CURRENT_TIMESTAMP) - @idleTime / 1440.0
SELECT TicketID, VariableName, Value FROM fwtSessionData WHERE TicketID NOT IN (SELECT TicketID FROM fwtSession) ORDER BY TicketID
DELETE FROM fwtSessionData WHERE TicketID NOT IN (SELECT TicketID FROM fwtSession)');

INSERT INTO Procedures VALUES ('fwupDirectoryUsersInHostDirectoryGet',
'SELECT HostUserID FROM fwtUser');

INSERT INTO Procedures VALUES ('fwupDirectoryUserInHostDirectoryDelete',
'DELETE FROM fwtUser WHERE HostUserID = @HostUserID');
