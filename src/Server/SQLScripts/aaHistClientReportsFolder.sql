-- Creates the table of the folders that hold saved reports (a repair script that aaServer runs when the object is missing).
CREATE TABLE dbo.aaHistClientReportsFolder (
    FolderKey int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ParentKey int NULL,
    SiteKey int NULL,
    Name nvarchar(256) NOT NULL
)
