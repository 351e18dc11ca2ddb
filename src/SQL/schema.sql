-- Database of Imaging.Utility's licensing (LicenseManager and License), in PostgreSQL, which stands
-- in for the product's SQL Server; dbConnection runs "EXEC proc @a, @b" as "SELECT * FROM proc(@a, @b)".

-- The workstations that use the program.
CREATE TABLE Computers (
    compID        uuid PRIMARY KEY,
    compName      varchar(255) NOT NULL UNIQUE,
    empIDLast     uuid,
    compIPAddress varchar(64)
);

-- The licence sessions that are held, one a program's module on a computer.
CREATE TABLE Sessions (
    sessID          uuid PRIMARY KEY,
    sessProgram     varchar(255) NOT NULL,
    sessModule      varchar(255) NOT NULL,
    compID          uuid,
    sessLicenseID   uuid,
    sessLastRefresh timestamptz NOT NULL DEFAULT now()
);

-- Adds the computer, or updates its IP address (and its empIDLast when updateEmployeeID is 1),
-- and returns its row.
CREATE OR REPLACE FUNCTION spSaveComputer(compName varchar, empIDLast uuid, compIPAddress varchar, updateEmployeeID smallint)
RETURNS SETOF Computers AS $$
#variable_conflict use_column
BEGIN
    UPDATE Computers c
       SET compIPAddress = spSaveComputer.compIPAddress,
           empIDLast = CASE WHEN spSaveComputer.updateEmployeeID = 1 THEN spSaveComputer.empIDLast ELSE c.empIDLast END
     WHERE c.compName = spSaveComputer.compName;

    IF NOT FOUND THEN
        INSERT INTO Computers (compID, compName, empIDLast, compIPAddress)
        VALUES (gen_random_uuid(), spSaveComputer.compName, spSaveComputer.empIDLast, spSaveComputer.compIPAddress);
    END IF;

    RETURN QUERY SELECT * FROM Computers c WHERE c.compName = spSaveComputer.compName;
END
$$ LANGUAGE plpgsql;

-- Deletes the sessions not refreshed within the licence lifetime (LicenseManager.MaxLicenseLifetimeMinutes)
-- and returns how many sessions of the program and module are still held.
CREATE OR REPLACE FUNCTION spCleanSessions3(Program varchar, Module varchar, compID uuid, sessLicenseID uuid)
RETURNS integer AS $$
#variable_conflict use_column
BEGIN
    DELETE FROM Sessions s WHERE s.sessLastRefresh < now() - interval '1 minute';

    RETURN (SELECT count(*) FROM Sessions s
             WHERE s.sessProgram = spCleanSessions3.Program AND s.sessModule = spCleanSessions3.Module);
END
$$ LANGUAGE plpgsql;
