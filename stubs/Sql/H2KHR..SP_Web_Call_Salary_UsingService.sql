INSERT INTO ProcRuns (Name, Ran_At) VALUES ('SP_Web_Call_Salary_UsingService', datetime('now', 'localtime'));
