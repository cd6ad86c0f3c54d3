-- Creates the procedure that sums the seconds a tag spent in each of its values (a repair script that aaServer runs when the object is missing).
CREATE PROCEDURE dbo.aaDiscreteTimeInState
    @TagName nvarchar(256),
    @StartTime datetime,
    @EndTime datetime
AS
SET NOCOUNT ON
SELECT TagName = @TagName, Value, TimeInState = SUM(DATEDIFF(s, DateTime, NextTime))
FROM (SELECT DateTime, Value, NextTime = LEAD(DateTime, 1, @EndTime) OVER (ORDER BY DateTime)
      FROM History
      WHERE TagName = @TagName AND DateTime >= @StartTime AND DateTime <= @EndTime AND wwRetrievalMode = 'Delta') h
WHERE Value IS NOT NULL
GROUP BY Value
ORDER BY Value
