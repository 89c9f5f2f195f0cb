UPDATE Alerts SET Status = @Status, Remark = @Remark WHERE Transaction_Id = @Transaction_Id;
