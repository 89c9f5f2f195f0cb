-- Documents still to generate (status 1).
SELECT SrNo, Json, BaseURL, User_ID, Module_Id, Event_Id FROM CampaignDocuments WHERE Status = 1;
