-- Creates the procedure that lists the annotations of a tag in a time range (a repair script that aaServer runs when the object is missing).
CREATE PROCEDURE dbo.aaAnnotationSelect
    @TagName nvarchar(256),
    @StartTime datetime,
    @EndTime datetime,
    @UserKey int = NULL
AS
SET NOCOUNT ON
SELECT AnnotationKey, UserKey, UserName, TagName, DateCreated, Content, DateTime, Value
FROM v_Annotation
WHERE TagName = @TagName AND DateTime >= @StartTime AND DateTime <= @EndTime
    AND (@UserKey IS NULL OR UserKey = @UserKey)
ORDER BY DateTime
