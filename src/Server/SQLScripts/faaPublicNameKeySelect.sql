-- Creates the function that returns the keys of the public namespace (a repair script that aaServer runs when the object is missing).
CREATE FUNCTION dbo.faaPublicNameKeySelect()
RETURNS TABLE
AS
RETURN (SELECT NameKey FROM PublicNameSpace)
