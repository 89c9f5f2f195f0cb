INSERT INTO ProcRuns (Name, Ran_At) VALUES ('SP_TR_EventConfig_Execute', datetime('now', 'localtime'));
