-- Schema of the SQL Server storage (SQLServerDAL): the tables and every stored procedure the DAL
-- calls. Install it in an empty database, e.g. sqlcmd -S SERVER -d TeamMessenger -i TeamMessenger.sql
-- Event types are the SollaTo.RENTELIOEventType values: 1 CreateSession, 2 Text, 3 File, 4 MediaFile.

CREATE TABLE Contacts (
    WindowsId NVARCHAR(256) NOT NULL PRIMARY KEY,
    PartyName NVARCHAR(256) NULL,
    Font NVARCHAR(256) NULL,
    FontSize INT NULL,
    BackColor INT NULL,
    ForeColor INT NULL,
    Bold BIT NULL,
    Italic BIT NULL,
    Underline BIT NULL,
    Email NVARCHAR(256) NULL,
    Telephone NVARCHAR(64) NULL,
    Extension NVARCHAR(64) NULL,
    Image VARBINARY(MAX) NULL,
    Location NVARCHAR(256) NULL,
    Mobile NVARCHAR(64) NULL,
    IsExternal BIT NULL,
    TransportSettings NVARCHAR(1024) NULL
);
GO
CREATE TABLE Conversations (
    ConversationId NVARCHAR(64) NOT NULL PRIMARY KEY,
    SystemVersion BIGINT NULL,
    Timestamp DATETIME NOT NULL
);
GO
CREATE TABLE ConversationUsers (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    ConversationId NVARCHAR(64) NOT NULL,
    UserId NVARCHAR(256) NOT NULL
);
GO
CREATE TABLE ConversationLog (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    ConversationId NVARCHAR(64) NOT NULL,
    Text NVARCHAR(MAX) NULL,
    FromUser NVARCHAR(256) NULL,
    Parties NVARCHAR(MAX) NULL
);
GO
CREATE TABLE Events (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    ConversationId NVARCHAR(64) NULL,
    SystemVersion BIGINT NOT NULL,
    Recipient NVARCHAR(256) NULL,
    EventType INT NOT NULL,
    Message1 NVARCHAR(MAX) NULL,
    Message2 NVARCHAR(MAX) NULL,
    Message3 NVARCHAR(MAX) NULL,
    Parties NVARCHAR(MAX) NULL,
    Timestamp DATETIME NOT NULL
);
GO
CREATE TABLE Files (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    ConversationId NVARCHAR(64) NULL,
    FileRef NVARCHAR(64) NOT NULL,
    FileName NVARCHAR(1024) NULL,
    FileType INT NOT NULL,
    FileContents VARBINARY(MAX) NULL,
    SystemVersion BIGINT NULL
);
GO

-- Lookup by windows id, party name or email.
CREATE PROCEDURE rentelio_spLookupProfile
    @UserId NVARCHAR(256)
AS
BEGIN
    SELECT * FROM Contacts WHERE WindowsId = @UserId OR PartyName = @UserId OR Email = @UserId;
END
GO
CREATE PROCEDURE rentelio_spLookupProfiles
AS
BEGIN
    SELECT * FROM Contacts;
END
GO
CREATE PROCEDURE rentelio_spSaveContact
    @WindowsId NVARCHAR(256), @PartyName NVARCHAR(256), @Font NVARCHAR(256), @FontSize INT,
    @BackColor INT, @ForeColor INT, @Bold BIT, @Italic BIT, @Underline BIT, @Email NVARCHAR(256),
    @Telephone NVARCHAR(64), @Extension NVARCHAR(64), @Image VARBINARY(MAX), @Location NVARCHAR(256),
    @Mobile NVARCHAR(64), @IsExternal BIT, @TransportSettings NVARCHAR(1024)
AS
BEGIN
    UPDATE Contacts SET PartyName = @PartyName, Font = @Font, FontSize = @FontSize, BackColor = @BackColor,
        ForeColor = @ForeColor, Bold = @Bold, Italic = @Italic, Underline = @Underline, Email = @Email,
        Telephone = @Telephone, Extension = @Extension, Image = @Image, Location = @Location, Mobile = @Mobile,
        IsExternal = @IsExternal, TransportSettings = @TransportSettings
    WHERE WindowsId = @WindowsId;
    INSERT INTO Contacts (WindowsId, PartyName, Font, FontSize, BackColor, ForeColor, Bold, Italic, Underline,
        Email, Telephone, Extension, Image, Location, Mobile, IsExternal, TransportSettings)
    SELECT @WindowsId, @PartyName, @Font, @FontSize, @BackColor, @ForeColor, @Bold, @Italic, @Underline,
        @Email, @Telephone, @Extension, @Image, @Location, @Mobile, @IsExternal, @TransportSettings
    WHERE NOT EXISTS (SELECT 1 FROM Contacts WHERE WindowsId = @WindowsId);
END
GO
CREATE PROCEDURE rentelio_spDeleteContact
    @UserId NVARCHAR(256)
AS
BEGIN
    DELETE FROM Contacts WHERE WindowsId = @UserId;
END
GO
CREATE PROCEDURE rentelio_spAddUserToConversation
    @ConversationId NVARCHAR(64), @UserId NVARCHAR(256), @SystemVersion BIGINT
AS
BEGIN
    INSERT INTO Conversations (ConversationId, SystemVersion, Timestamp)
    SELECT @ConversationId, @SystemVersion, CURRENT_TIMESTAMP
    WHERE NOT EXISTS (SELECT 1 FROM Conversations WHERE ConversationId = @ConversationId);
    UPDATE Conversations SET SystemVersion = @SystemVersion, Timestamp = CURRENT_TIMESTAMP WHERE ConversationId = @ConversationId;
    INSERT INTO ConversationUsers (ConversationId, UserId)
    SELECT @ConversationId, @UserId
    WHERE NOT EXISTS (SELECT 1 FROM ConversationUsers WHERE ConversationId = @ConversationId AND UserId = @UserId);
END
GO
-- Removes the user, then tidies up as BasicDAL does.
CREATE PROCEDURE rentelio_spRemoveUserFromConversation
    @ConversationId NVARCHAR(64), @UserId NVARCHAR(256), @SystemVersion BIGINT
AS
BEGIN
    UPDATE Conversations SET SystemVersion = @SystemVersion, Timestamp = CURRENT_TIMESTAMP WHERE ConversationId = @ConversationId;
    DELETE FROM ConversationUsers WHERE ConversationId = @ConversationId AND UserId = @UserId;
    EXEC rentelio_spHousekeep;
END
GO
CREATE PROCEDURE rentelio_spGetConversationParties
    @ConversationId NVARCHAR(64)
AS
BEGIN
    SELECT c.* FROM ConversationUsers u JOIN Contacts c ON c.WindowsId = u.UserId
    WHERE u.ConversationId = @ConversationId ORDER BY u.Id;
END
GO
-- Logs a line of an existing conversation; its sender becomes one of its users.
CREATE PROCEDURE rentelio_spLogText
    @ConversationId NVARCHAR(64), @Text NVARCHAR(MAX), @From NVARCHAR(256), @Parties NVARCHAR(MAX)
AS
BEGIN
    INSERT INTO ConversationLog (ConversationId, Text, FromUser, Parties)
    SELECT @ConversationId, @Text, @From, @Parties
    WHERE EXISTS (SELECT 1 FROM Conversations WHERE ConversationId = @ConversationId);
    INSERT INTO ConversationUsers (ConversationId, UserId)
    SELECT @ConversationId, @From
    WHERE EXISTS (SELECT 1 FROM Conversations WHERE ConversationId = @ConversationId)
      AND NOT EXISTS (SELECT 1 FROM ConversationUsers WHERE ConversationId = @ConversationId AND UserId = @From);
    UPDATE Conversations SET Timestamp = CURRENT_TIMESTAMP WHERE ConversationId = @ConversationId;
END
GO
CREATE PROCEDURE rentelio_spGetLogText
    @ConversationId NVARCHAR(64)
AS
BEGIN
    SELECT Text FROM ConversationLog WHERE ConversationId = @ConversationId ORDER BY Id;
END
GO
CREATE PROCEDURE rentelio_spAddSession
    @ConversationId NVARCHAR(64), @Inviter NVARCHAR(MAX), @Recipient NVARCHAR(256), @Text NVARCHAR(MAX),
    @SystemVersion BIGINT, @Parties NVARCHAR(MAX)
AS
BEGIN
    INSERT INTO Events (ConversationId, SystemVersion, Recipient, EventType, Message1, Message2, Message3, Parties, Timestamp)
    VALUES (@ConversationId, @SystemVersion, @Recipient, 1, @Inviter, @ConversationId, @Text, @Parties, CURRENT_TIMESTAMP);
END
GO
-- A new text replaces a partial text still queued for the same conversation and recipient.
CREATE PROCEDURE rentelio_spSendText
    @ConversationId NVARCHAR(64), @Recipient NVARCHAR(256), @Text NVARCHAR(MAX), @PartialString NVARCHAR(16),
    @SystemVersion BIGINT, @Parties NVARCHAR(MAX)
AS
BEGIN
    DELETE FROM Events WHERE ConversationId = @ConversationId AND Recipient = @Recipient AND LOWER(Message3) = 'partial';
    INSERT INTO Events (ConversationId, SystemVersion, Recipient, EventType, Message1, Message2, Message3, Parties, Timestamp)
    VALUES (@ConversationId, @SystemVersion, @Recipient, 2, @ConversationId, @Text, @PartialString, @Parties, CURRENT_TIMESTAMP);
END
GO
CREATE PROCEDURE rentelio_spSendMediaFile
    @ConversationId NVARCHAR(64), @FileName NVARCHAR(1024), @Recipient NVARCHAR(256), @Sender NVARCHAR(256),
    @FileContents NVARCHAR(MAX), @SystemVersion BIGINT, @Parties NVARCHAR(MAX)
AS
BEGIN
    INSERT INTO Events (ConversationId, SystemVersion, Recipient, EventType, Message1, Message2, Message3, Parties, Timestamp)
    VALUES (@ConversationId, @SystemVersion, @Recipient, 4, @Sender, @FileName, @FileContents, @Parties, CURRENT_TIMESTAMP);
END
GO
CREATE PROCEDURE rentelio_spSendFile
    @ConversationId NVARCHAR(64), @FileName NVARCHAR(1024), @FileRef NVARCHAR(64), @FileContents VARBINARY(MAX),
    @SystemVersion BIGINT
AS
BEGIN
    INSERT INTO Files (ConversationId, FileRef, FileName, FileType, FileContents, SystemVersion)
    VALUES (@ConversationId, @FileRef, @FileName, 3, @FileContents, @SystemVersion);
END
GO
CREATE PROCEDURE rentelio_spLookupFile
    @FileRef NVARCHAR(64)
AS
BEGIN
    SELECT FileContents FROM Files WHERE FileRef = @FileRef;
END
GO
CREATE PROCEDURE rentelio_spQueueUserEvent
    @MessageRecipient NVARCHAR(256), @EventType INT, @Parties NVARCHAR(MAX), @Message1 NVARCHAR(MAX),
    @Message2 NVARCHAR(MAX), @Message3 NVARCHAR(MAX), @SystemVersion BIGINT
AS
BEGIN
    INSERT INTO Events (ConversationId, SystemVersion, Recipient, EventType, Message1, Message2, Message3, Parties, Timestamp)
    VALUES (NULL, @SystemVersion, @MessageRecipient, @EventType, @Message1, @Message2, @Message3, @Parties, CURRENT_TIMESTAMP);
END
GO
-- Drops the user's events at or below the version, then returns the rest, oldest first.
CREATE PROCEDURE rentelio_spGetUserEvents
    @UserId NVARCHAR(256), @Status NVARCHAR(256), @SysVersion BIGINT
AS
BEGIN
    DELETE FROM Events WHERE Recipient = @UserId AND SystemVersion <= @SysVersion;
    SELECT EventType, Message1, Message2, Message3, Recipient AS MessageRecipient, SystemVersion, Parties
    FROM Events WHERE Recipient = @UserId ORDER BY SystemVersion, Id;
END
GO
-- Events older than a day, conversations that are empty or older than a day, files whose
-- conversation is gone.
CREATE PROCEDURE rentelio_spHousekeep
AS
BEGIN
    DELETE FROM Events WHERE Timestamp < DATEADD(day, -1, CURRENT_TIMESTAMP);
    DELETE FROM Conversations WHERE Timestamp < DATEADD(day, -1, CURRENT_TIMESTAMP)
        OR NOT EXISTS (SELECT 1 FROM ConversationUsers u WHERE u.ConversationId = Conversations.ConversationId);
    DELETE FROM ConversationUsers WHERE NOT EXISTS (SELECT 1 FROM Conversations c WHERE c.ConversationId = ConversationUsers.ConversationId);
    DELETE FROM ConversationLog WHERE NOT EXISTS (SELECT 1 FROM Conversations c WHERE c.ConversationId = ConversationLog.ConversationId);
    DELETE FROM Files WHERE NOT EXISTS (SELECT 1 FROM Conversations c WHERE c.ConversationId = Files.ConversationId)
        AND NOT EXISTS (SELECT 1 FROM Events e WHERE e.ConversationId = Files.ConversationId);
END
GO
