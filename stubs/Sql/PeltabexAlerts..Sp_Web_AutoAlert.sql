INSERT INTO ProcRuns (Name, Ran_At) VALUES ('Sp_Web_AutoAlert', datetime('now', 'localtime'));
