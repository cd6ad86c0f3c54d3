-- Creates the procedure that changes one annotation (a repair script that aaServer runs when the object is missing).
CREATE PROCEDURE dbo.aaAnnotationUpdate
    @AnnotationKey int,
    @UserKey int = NULL,
    @TagName nvarchar(256),
    @Content nvarchar(max),
    @DateTime datetime,
    @Value float
AS
UPDATE Annotation
SET UserKey = ISNULL(@UserKey, dbo.faaUser_ID()), TagName = @TagName, Content = @Content, DateTime = @DateTime, Value = @Value
WHERE AnnotationKey = @AnnotationKey
