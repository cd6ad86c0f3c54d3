-- Creates the procedure that reads one annotation by its key (a repair script that aaServer runs when the object is missing).
CREATE PROCEDURE dbo.aaAnnotationRetrieve
    @AnnotationKey int
AS
SET NOCOUNT ON
SELECT AnnotationKey, UserKey, UserName, TagName, DateCreated, Content, DateTime, Value
FROM v_Annotation
WHERE AnnotationKey = @AnnotationKey
