UPDATE Alerts SET Firebase_Status = 1 WHERE Alert_Log_Id = @Alert_Log_Id AND Ref_Id2 = @EmpId;
