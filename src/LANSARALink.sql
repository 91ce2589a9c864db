-- The LANSARALink database: the tables and procedures that this library reads and writes.

CREATE TABLE Utility (
    UtilityId nvarchar(10) NOT NULL PRIMARY KEY,
    Name nvarchar(100) NOT NULL,
    FormalName nvarchar(200) NOT NULL,
    TimeZone nvarchar(100) NOT NULL,
    AccountCode nvarchar(50) NULL,
    EnteredByUtilityId nvarchar(10) NULL,
    DispatchInstructions nvarchar(max) NULL,
    LastChangeUserName nvarchar(100) NULL,
    LastChangeComment nvarchar(max) NULL
)
GO
CREATE TABLE UtilitySettings (
    UtilityID nvarchar(10) NOT NULL,
    [Type] nvarchar(50) NOT NULL,
    Setting nvarchar(100) NOT NULL,
    [Value] nvarchar(max) NULL
)
GO
CREATE TABLE InterfaceSetting (
    UtilityId nvarchar(10) NOT NULL,
    InterfaceType nvarchar(10) NOT NULL,
    InterfaceVersion nvarchar(20) NULL,
    Setting nvarchar(100) NOT NULL,
    Expression nvarchar(max) NULL,
    Enabled bit NOT NULL
)
GO
CREATE TABLE CodeTable (
    UtilityId nvarchar(10) NOT NULL,
    CodeType nvarchar(50) NOT NULL,
    Code nvarchar(50) NOT NULL,
    Expression nvarchar(max) NULL
)
GO
CREATE TABLE EmailMessage (
    EmailMsgId uniqueidentifier NOT NULL PRIMARY KEY,
    Recipient nvarchar(max) NOT NULL,
    Copied nvarchar(max) NULL,
    Sender nvarchar(200) NOT NULL,
    Subject nvarchar(500) NOT NULL,
    Body nvarchar(max) NULL,
    BodyHtml nvarchar(max) NULL,
    SubmittedDate datetime NOT NULL,
    Status nvarchar(20) NOT NULL,
    Attachment nvarchar(500) NULL
)
GO
CREATE TABLE Consumer (
    ConsumerId uniqueidentifier NOT NULL PRIMARY KEY,
    UtilityId nvarchar(10) NOT NULL,
    Account nvarchar(50) NOT NULL,
    ServiceArea nvarchar(50) NULL,
    Location nvarchar(100) NULL
)
GO
CREATE TABLE OutageCall (
    OutageCallId uniqueidentifier NOT NULL PRIMARY KEY,
    UtilityId nvarchar(10) NOT NULL,
    ConsumerId uniqueidentifier NOT NULL,
    Account nvarchar(50) NOT NULL,
    CallDate datetime NOT NULL,
    Restored bit NOT NULL DEFAULT 0,
    RepairGroupId uniqueidentifier NULL,
    LastChangeUserName nvarchar(100) NULL
)
GO
CREATE TABLE RepairGroup (
    RepairGroupId uniqueidentifier NOT NULL PRIMARY KEY,
    UtilityId nvarchar(10) NOT NULL,
    Active nvarchar(1) NOT NULL,
    GroupNumber int NOT NULL,
    CreateDate nvarchar(30) NOT NULL,
    CreateUserName nvarchar(100) NULL,
    GroupType nvarchar(1) NULL,
    LastChangeUserName nvarchar(100) NULL,
    Status nvarchar(20) NULL,
    DispatchDate datetime NULL,
    DispatchUserName nvarchar(100) NULL,
    DispatchNote nvarchar(max) NULL,
    DispatchNoteLogId uniqueidentifier NULL,
    SiteId nvarchar(10) NULL,
    Manual bit NULL
)
GO
CREATE TABLE Note (
    NoteLogId uniqueidentifier NOT NULL PRIMARY KEY,
    UtilityId nvarchar(10) NOT NULL,
    EnteredByUtilityId nvarchar(10) NULL,
    Source nvarchar(1) NULL,
    UserName nvarchar(100) NULL,
    Note nvarchar(max) NULL,
    [Type] nvarchar(20) NULL,
    ServiceArea nvarchar(50) NULL,
    Location nvarchar(100) NULL,
    LastChangeUserName nvarchar(100) NULL,
    OutageID uniqueidentifier NULL,
    EnteredDate datetime NOT NULL
)
GO
CREATE TABLE CallSchedule (
    UtilityId nvarchar(10) NOT NULL,
    ReportName nvarchar(50) NOT NULL,
    Status nvarchar(20) NOT NULL,
    Active bit NOT NULL,
    OnWeekdays bit NOT NULL,
    OnWeekends bit NOT NULL,
    Automatic bit NOT NULL,
    StartTime nvarchar(5) NOT NULL,
    EndTime nvarchar(5) NOT NULL
)
GO
CREATE TABLE CallQueue (
    CallQueueId uniqueidentifier NOT NULL PRIMARY KEY,
    UtilityId nvarchar(10) NOT NULL,
    OutageCallId uniqueidentifier NULL,
    CallType nvarchar(20) NOT NULL,
    PhoneNumbers nvarchar(max) NOT NULL,
    SubmittedDate datetime NOT NULL,
    Status nvarchar(20) NOT NULL
)
GO
CREATE TABLE AssignedLocation (
    AssignedLocationId uniqueidentifier NOT NULL PRIMARY KEY,
    UtilityId nvarchar(10) NOT NULL,
    ConsumerId uniqueidentifier NOT NULL,
    OutageCallId uniqueidentifier NOT NULL,
    RepairGroupId uniqueidentifier NOT NULL,
    Location nvarchar(100) NULL
)
GO
CREATE PROCEDURE GetUtilityList
AS
SELECT UtilityId, Name, FormalName, TimeZone FROM Utility ORDER BY UtilityId
GO
CREATE PROCEDURE InsertEmailMessage
    @EmailMsgId uniqueidentifier,
    @Recipient nvarchar(max),
    @Copied nvarchar(max),
    @Sender nvarchar(200),
    @Subject nvarchar(500),
    @Body nvarchar(max),
    @BodyHtml nvarchar(max),
    @SubmittedDate datetime,
    @Status nvarchar(20),
    @Attachment nvarchar(500)
AS
INSERT INTO EmailMessage (EmailMsgId, Recipient, Copied, Sender, Subject, Body, BodyHtml, SubmittedDate, Status, Attachment)
VALUES (@EmailMsgId, @Recipient, @Copied, @Sender, @Subject, @Body, @BodyHtml, @SubmittedDate, @Status, @Attachment)
GO
CREATE PROCEDURE CountInConsumerColumn
    @ConsumerId uniqueidentifier,
    @UtilityId nvarchar(10)
AS
SELECT COUNT(*) FROM OutageCall WHERE ConsumerId = @ConsumerId AND UtilityId = @UtilityId AND Restored = 0
GO
CREATE PROCEDURE IsTheFirstCall
    @UtilityId nvarchar(10)
AS
SELECT COUNT(*) FROM OutageCall WHERE UtilityId = @UtilityId AND Restored = 0
GO
CREATE PROCEDURE IsOutageCallGrouped
    @utilityid nvarchar(10),
    @OutageCallId uniqueidentifier
AS
SELECT RepairGroupId FROM OutageCall WHERE UtilityId = @utilityid AND OutageCallId = @OutageCallId
GO
