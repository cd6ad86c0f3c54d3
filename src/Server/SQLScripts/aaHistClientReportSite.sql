-- Creates the table of the sites that saved reports are published to (a repair script that aaServer runs when the object is missing).
CREATE TABLE dbo.aaHistClientReportSite (
    SiteKey int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(256) NOT NULL,
    Url nvarchar(1024) NULL
)
