-- The TelveNor database: the tables that the context maps and the procedures that it calls.

CREATE TABLE [dbo].[mp_Modules] (
    [ModuleID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SiteID] int NULL,
    [ModuleDefID] int NOT NULL,
    [ModuleTitle] nvarchar(255) NULL,
    [AuthorizedEditRoles] nvarchar(max) NULL,
    [CacheTime] int NOT NULL,
    [ShowTitle] bit NULL,
    [EditUserID] int NOT NULL,
    [AvailableForMyPage] bit NOT NULL,
    [AllowMultipleInstancesOnMyPage] bit NOT NULL,
    [Icon] nvarchar(255) NULL,
    [CreatedByUserID] int NULL,
    [CreatedDate] datetime NULL,
    [CountOfUseOnMyPage] int NOT NULL,
    [Guid] uniqueidentifier NULL,
    [FeatureGuid] uniqueidentifier NULL,
    [SiteGuid] uniqueidentifier NULL,
    [EditUserGuid] uniqueidentifier NULL,
    [HideFromUnAuth] bit NOT NULL,
    [HideFromAuth] bit NOT NULL,
    [ViewRoles] nvarchar(max) NULL,
    [DraftEditRoles] nvarchar(max) NULL,
    [IncludeInSearch] bit NULL
)
GO

CREATE TABLE [dbo].[mp_PageModules] (
    [PageID] int NOT NULL,
    [ModuleID] int NOT NULL,
    [PaneName] nvarchar(50) NOT NULL,
    [ModuleOrder] int NOT NULL,
    [PublishBeginDate] datetime NOT NULL,
    [PublishEndDate] datetime NULL,
    [PageGuid] uniqueidentifier NULL,
    [ModuleGuid] uniqueidentifier NULL,
    PRIMARY KEY ([PageID], [ModuleID]),
    FOREIGN KEY ([ModuleID]) REFERENCES [mp_Modules] ([ModuleID])
)
GO

CREATE TABLE [dbo].[mp_ModuleSettings] (
    [ModuleGuid] uniqueidentifier NULL,
    [ModuleID] int NOT NULL,
    [SettingName] nvarchar(50) NOT NULL,
    [SettingValue] nvarchar(max) NULL,
    PRIMARY KEY ([ModuleID], [SettingName])
)
GO

CREATE TABLE [dbo].[ud_Counters] (
    [ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(255) NULL,
    [Count] int NOT NULL
)
GO

CREATE TABLE [dbo].[mp_Users] (
    [UserID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UserGuid] uniqueidentifier NOT NULL,
    [Name] nvarchar(255) NULL
)
GO

CREATE TABLE [dbo].[mp_GeoCountries] (
    [Guid] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(255) NULL
)
GO

CREATE TABLE [dbo].[mp_GeoZones] (
    [Guid] uniqueidentifier NOT NULL PRIMARY KEY,
    [CountryGuid] uniqueidentifier NOT NULL,
    [Name] nvarchar(255) NULL
)
GO

CREATE TABLE [dbo].[mp_UserRoles] (
    [ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UserID] int NOT NULL,
    [RoleID] int NOT NULL
)
GO

-- Sets the value of a module's setting, adding the setting's row when there is none.
CREATE PROCEDURE [dbo].[mp_ModuleSettings_Update]
    @ModuleGuid uniqueidentifier,
    @ModuleID int,
    @SettingName nvarchar(50),
    @SettingValue nvarchar(max)
AS
UPDATE [dbo].[mp_ModuleSettings]
SET [SettingValue] = @SettingValue
WHERE [ModuleID] = @ModuleID AND [SettingName] = @SettingName;

INSERT INTO [dbo].[mp_ModuleSettings] ([ModuleGuid], [ModuleID], [SettingName], [SettingValue])
SELECT @ModuleGuid, @ModuleID, @SettingName, @SettingValue
WHERE NOT EXISTS (SELECT 1 FROM [dbo].[mp_ModuleSettings] WHERE [ModuleID] = @ModuleID AND [SettingName] = @SettingName);
GO

CREATE PROCEDURE [dbo].[mp_ModuleSettings_Select]
    @ModuleID int
AS
SELECT [ModuleGuid], [ModuleID], [SettingName], [SettingValue]
FROM [dbo].[mp_ModuleSettings]
WHERE [ModuleID] = @ModuleID;
GO

CREATE PROCEDURE [dbo].[mp_Modules_SelectOne]
    @ModuleID int
AS
SELECT [ModuleID], [SiteID], [ModuleDefID], [ModuleTitle], [AuthorizedEditRoles], [CacheTime], [ShowTitle],
    [EditUserID], [AvailableForMyPage], [AllowMultipleInstancesOnMyPage], [Icon], [CreatedByUserID],
    [CreatedDate], [CountOfUseOnMyPage], [Guid], [FeatureGuid], [SiteGuid], [EditUserGuid], [HideFromUnAuth],
    [HideFromAuth], [ViewRoles], [DraftEditRoles], [IncludeInSearch]
FROM [dbo].[mp_Modules]
WHERE [ModuleID] = @ModuleID;
GO
