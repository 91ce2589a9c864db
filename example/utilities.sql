-- The example's own utilities.
INSERT INTO Utility (UtilityId, Name, FormalName, TimeZone, AccountCode) VALUES ('0001', 'Prairie', 'Prairie Electric Cooperative', 'America/Chicago', '4410')
GO
INSERT INTO Utility (UtilityId, Name, FormalName, TimeZone, AccountCode) VALUES ('0002', 'Lakeside', 'Lakeside Power & Light', 'America/New_York', '4420')
GO
