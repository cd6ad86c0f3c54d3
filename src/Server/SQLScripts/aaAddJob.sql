-- Creates the procedure that adds a scheduled SQL Agent job running a command in this database (a repair script that aaServer runs when the object is missing).
CREATE PROCEDURE dbo.aaAddJob
    @JobName sysname,
    @Command nvarchar(max),
    @FreqType int = 4,
    @FreqInterval int = 1,
    @StartTime int = 0
AS
SET NOCOUNT ON
DECLARE @Database sysname
SET @Database = DB_NAME()
EXEC msdb.dbo.sp_add_job @job_name = @JobName
EXEC msdb.dbo.sp_add_jobstep @job_name = @JobName, @step_name = @JobName, @subsystem = N'TSQL', @command = @Command, @database_name = @Database
EXEC msdb.dbo.sp_add_jobschedule @job_name = @JobName, @name = @JobName, @freq_type = @FreqType, @freq_interval = @FreqInterval, @freq_subday_type = 1, @freq_recurrence_factor = 1, @active_start_time = @StartTime
EXEC msdb.dbo.sp_add_jobserver @job_name = @JobName
