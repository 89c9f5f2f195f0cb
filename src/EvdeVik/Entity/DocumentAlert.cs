/*
 * Carries the six values CampaignDocument_Update sends to the campaign document update procedure.
 */
namespace EvdeVik.Entity
{
    public class DocumentAlert
    {
        public int SrNo { get; set; }
        public int Status { get; set; }
        public int Module_Id { get; set; }
        public int Event_Id { get; set; }
        public string UserId { get; set; }
        public string Remark { get; set; }
      
    }
}
