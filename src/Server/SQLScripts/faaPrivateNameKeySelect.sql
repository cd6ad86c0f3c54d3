-- Creates the function that returns the keys of the current user's private namespace (a repair script that aaServer runs when the object is missing).
CREATE FUNCTION dbo.faaPrivateNameKeySelect()
RETURNS TABLE
AS
RETURN (SELECT NameKey FROM PrivateNameSpace WHERE UserKey = dbo.faaUser_ID())
