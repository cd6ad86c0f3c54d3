-- Creates the table of saved reports (a repair script that aaServer runs when the object is missing).
CREATE TABLE dbo.aaHistClientReport (
    ReportKey int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FolderKey int NULL,
    UserKey int NULL,
    Name nvarchar(256) NOT NULL,
    DateCreated datetime NOT NULL DEFAULT GETDATE(),
    Content nvarchar(max) NULL
)
