-- Creates the procedure that lists the stored summary values of a tag (a repair script that aaServer runs when the object is missing).
CREATE PROCEDURE dbo.aaSummaryDetail
    @TagName nvarchar(256),
    @StartTime datetime,
    @EndTime datetime,
    @CalcType nvarchar(20) = 'AVG',
    @Duration int = NULL
AS
SET NOCOUNT ON
SELECT stl.TagName, SummaryDate, SumDateCalcType, SumDateDuration, Value
FROM SummaryData sd
JOIN SummaryHistory sh ON sd.LogKey = sh.LogKey
JOIN SummaryOperation so ON sh.OperationKey = so.OperationKey
JOIN SummaryTagList stl ON sd.SumVarKey = stl.SumVarKey
WHERE stl.TagName = @TagName AND SummaryDate >= @StartTime AND SummaryDate < @EndTime
    AND SumDateCalcType = @CalcType AND (@Duration IS NULL OR SumDateDuration = @Duration)
ORDER BY SummaryDate
