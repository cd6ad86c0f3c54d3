-- Creates the procedure that stores a manual value of a tag at a given time (a repair script that aaServer runs when the object is missing).
CREATE PROCEDURE dbo.aaManualTagInsert
    @TagName nvarchar(256),
    @DateTime datetime,
    @Value float,
    @QualityDetail int = 192
AS
INSERT INTO History (DateTime, TagName, Value, QualityDetail)
VALUES (@DateTime, @TagName, @Value, @QualityDetail)
