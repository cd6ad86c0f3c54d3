-- Creates the procedure that stores one manual value of a tag at the current time (a repair script that aaServer runs when the object is missing).
CREATE PROCEDURE dbo.aaManualTagSingleValueInsert
    @TagName nvarchar(256),
    @Value float,
    @QualityDetail int = 192
AS
INSERT INTO History (DateTime, TagName, Value, QualityDetail)
VALUES (GETDATE(), @TagName, @Value, @QualityDetail)
