-- Creates the aaHistClientSchemaVersion system parameter when it is missing (a repair script that aaServer runs after creating missing objects).
IF NOT EXISTS (SELECT * FROM SystemParameter WHERE Name = 'aaHistClientSchemaVersion')
    INSERT INTO SystemParameter (Name, Value, Editable, Description)
    VALUES ('aaHistClientSchemaVersion', '6', 0, 'Schema version of the client database objects')
