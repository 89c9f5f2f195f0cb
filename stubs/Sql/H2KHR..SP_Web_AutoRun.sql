INSERT INTO ProcRuns (Name, Ran_At) VALUES ('SP_Web_AutoRun', datetime('now', 'localtime'));
