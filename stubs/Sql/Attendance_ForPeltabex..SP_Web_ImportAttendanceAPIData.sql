-- Stores the punches of @AttendenceData; a punch already stored is kept once.
INSERT OR IGNORE INTO Attendance (EnrollId, PunchTime, GUID) SELECT EnrollId, PunchTime, GUID FROM AttendenceData;
