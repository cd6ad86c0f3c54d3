-- Creates the procedure that removes one annotation (a repair script that aaServer runs when the object is missing).
CREATE PROCEDURE dbo.aaAnnotationDelete
    @AnnotationKey int
AS
DELETE FROM Annotation WHERE AnnotationKey = @AnnotationKey
