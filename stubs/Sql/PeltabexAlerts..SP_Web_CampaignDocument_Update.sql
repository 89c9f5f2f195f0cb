UPDATE CampaignDocuments SET Status = @Status, Remark = @Remark
WHERE SrNo = @SrNo AND User_ID = @UserId AND Event_Id = @Event_Id AND Module_Id = @ModuleId;
