CREATE TABLE CxSystem (
strAppName nvarchar(254) NOT NULL PRIMARY KEY,
strVersion nvarchar(254),
strDBVersion nvarchar(254),
dtTimestamp datetime);
CREATE TABLE CxSyncMandat (
lCxSyncMandatID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
strMandat nvarchar(254) NOT NULL,
strAlias nvarchar(254) NOT NULL,
strPassword nvarchar(254) NOT NULL,
strMyAlias nvarchar(254) NOT NULL,
strMyPartnerID nvarchar(254) NOT NULL,
strToPartnerID nvarchar(254) NOT NULL,
strCxSyncGatewayURL nvarchar(254) NOT NULL,
lCxSyncGatewayPort int NOT NULL,
eSyncInterval int NOT NULL);
CREATE TABLE syncCxSyncPartner (
lsyncCxSyncPartnerID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
strAlias nvarchar(254) NOT NULL,
strCxSyncPartner nvarchar(254) NOT NULL);
CREATE TABLE CxSyncExport (
lCxSyncExportID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
strTableName nvarchar(128) NOT NULL,
lOrder int NOT NULL,
strVersion nvarchar(254) NOT NULL,
llFileIndex bigint NOT NULL,
llLastSyncVersion bigint NOT NULL DEFAULT 0,
lChangeCount int NOT NULL DEFAULT 0,
fAutoCleanup bit NOT NULL,
dtLastFullFile datetime NOT NULL DEFAULT '1900-01-01 00:00:00.000',
dtTimestamp datetime NOT NULL);
CREATE TABLE CxSyncImport (
lCxSyncImportID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
lCxSyncMandatID int NOT NULL DEFAULT 1,
strTableName nvarchar(128) NOT NULL,
lOrder int NOT NULL,
strVersion nvarchar(254) NOT NULL,
llFileIndex bigint NOT NULL,
llGatewayID bigint NOT NULL,
dtTimestamp datetime NOT NULL);
CREATE TABLE CxSyncPendingAck (
lCxSyncPendingAckID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
lCxSyncExportID int NOT NULL,
llFileIndex bigint NOT NULL,
llFromSyncVersion bigint NOT NULL,
llToSyncVersion bigint NOT NULL,
lChangeCount int NOT NULL,
dtTimestamp datetime NOT NULL);
CREATE TABLE syncCxAck_s (
guidID uniqueidentifier NOT NULL PRIMARY KEY,
strMandat nvarchar(254) NOT NULL,
strTableName nvarchar(128) NOT NULL,
llFileIndex bigint NOT NULL,
dtTimestamp datetime NOT NULL);
CREATE TABLE syncCxAck_t (
guidID uniqueidentifier NOT NULL PRIMARY KEY,
strMandat nvarchar(254) NOT NULL,
strTableName nvarchar(128) NOT NULL,
llFileIndex bigint NOT NULL,
dtTimestamp datetime NOT NULL);
CREATE TABLE syncCxDataLogger (
guidID uniqueidentifier NOT NULL,
lType int NOT NULL,
strMessage nvarchar(4000),
dtTimestamp datetime NOT NULL);
CREATE TABLE CxSecUser (
lCxSecUserID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
strUserID nvarchar(254) NOT NULL,
strNameHint nvarchar(254) NOT NULL,
strUserID2 nvarchar(254) NOT NULL,
strPassword nvarchar(254) NOT NULL,
strPassword2 nvarchar(254) NOT NULL);
CREATE TABLE syncCxSec (
lSecUserID int NOT NULL,
strFunctionKey nvarchar(254) NOT NULL,
lRightSet int NOT NULL,
lRight int NOT NULL,
PRIMARY KEY (lSecUserID, strFunctionKey));
CREATE TABLE syncCxLic (
strLicense nvarchar(254) NOT NULL PRIMARY KEY);
CREATE TABLE syncCxStartMenu (
guidID uniqueidentifier NOT NULL DEFAULT (newid()) PRIMARY KEY,
strName nvarchar(254) NOT NULL,
strFilepath nvarchar(254) NOT NULL);
CREATE TABLE syncCxStartMenuChecked (
guidID uniqueidentifier NOT NULL PRIMARY KEY);
INSERT INTO CxSystem (strAppName, strVersion, strDBVersion, dtTimestamp) VALUES (N'ObvaZo.Mobile.CxPool', N'', N'2.09.03.00', getdate());
INSERT INTO CxSyncMandat (strMandat, strAlias, strPassword, strMyAlias, strMyPartnerID, strToPartnerID, strCxSyncGatewayURL, lCxSyncGatewayPort, eSyncInterval) VALUES (N'', N'', N'', N'', N'', N'', N'', 9443, 0);
INSERT INTO syncCxSyncPartner (strAlias, strCxSyncPartner) VALUES (N'', N'');
