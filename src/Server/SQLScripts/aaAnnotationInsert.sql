-- Creates the procedure that adds an annotation and returns its key (a repair script that aaServer runs when the object is missing).
CREATE PROCEDURE dbo.aaAnnotationInsert
    @UserKey int = NULL,
    @TagName nvarchar(256),
    @Content nvarchar(max),
    @DateTime datetime,
    @Value float
AS
SET NOCOUNT ON
IF @UserKey IS NULL SET @UserKey = dbo.faaUser_ID()
INSERT INTO Annotation (UserKey, TagName, DateCreated, Content, DateTime, Value)
VALUES (@UserKey, @TagName, GETDATE(), @Content, @DateTime, @Value)
RETURN CAST(SCOPE_IDENTITY() AS int)
