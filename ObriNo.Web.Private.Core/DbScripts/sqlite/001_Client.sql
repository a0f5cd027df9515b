CREATE TABLE Client (
    Id integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    DeviceId varchar(64) NOT NULL UNIQUE,
    HostName varchar(256) NULL,
    HostAddress varchar(64) NULL,
    MacAddress varchar(64) NULL,
    FriendlyName varchar(256) NULL,
    UserAgent varchar(1024) NULL,
    AuthCode varchar(16) NOT NULL,
    Token text NULL,
    TokenExpiry datetime NULL,
    Status integer NOT NULL,
    CreatedDateTime datetime NOT NULL,
    AuthorizedDateTime datetime NULL,
    BlockedDateTime datetime NULL,
    LastAccessDateTime datetime NULL,
    Claims text NULL
);
