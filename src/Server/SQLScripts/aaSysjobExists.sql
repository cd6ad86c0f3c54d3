-- Creates the procedure that tells whether a SQL Agent job exists: returns 1 or 0 (a repair script that aaServer runs when the object is missing).
CREATE PROCEDURE dbo.aaSysjobExists
    @JobName sysname
AS
SET NOCOUNT ON
IF EXISTS (SELECT * FROM msdb.dbo.sysjobs WHERE name = @JobName) RETURN 1
RETURN 0
