/*
 * Holds one alert with its delivery settings, recipients, message content and reference ids.
 * UpdateProcessTransaction reads only Transaction_Id, Status and Remark, and UpdateAlertTray reads
 * only TrayId and Remark.
 */
namespace EvdeVik.Entity
{
    public class PendingAlert
    {
        /// <summary>
        /// The coordinates are nullable, so an alert without a location can hold no coordinates
        /// instead of 0,0.
        /// </summary>
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string LocationName { get; set; }
        public string Address { get; set; }
        public int WATemplate_Id { get; set; }
        public int Alert_Type { get; set; }   
        public int Account_Id { get; set; }
        public string Description { get; set; }
        public string Email_Id { get; set; }
        public string User_Name { get; set; }
        public string HostName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Remark is passed to both update procedures; if left null, it reaches the database as SQL
        /// NULL.
        /// </summary>
        public string Remark { get; set; }
        /// <summary>
        /// GUID is an int, unlike the Guid-typed UserId below.
        /// </summary>
        public int GUID { get; set; }
        public int Status { get; set; }
        public Guid UserId { get; set; }
        public string Display_Name { get; set; }
        public string Server_Name { get; set; }
        public string Server_Port { get; set; }
        public string Delivery_Method { get; set; }
        public bool SSL_Enable { get; set; }
        public string Pickup_Directory { get; set; }
        public bool DefaultCredinatial { get; set; }
        public string Parameters { get; set; }
        public string URL { get; set; }
        public string Business_AcNo { get; set; }
        public string SID { get; set; }
        public string API_KEY { get; set; }
        public string FirebaseId { get; set; } 
        public DateTime Creation_Date { get; set; }
        /// <summary>
        /// Schedule_Date is nullable, unlike Creation_Date, so a missing schedule can be told apart
        /// from a real date.
        /// </summary>
        public DateTime? Schedule_Date { get; set; }
        public int Event_Id { get; set; }
        public int Template_Id { get; set; }
        /// <summary>
        /// These strings, like AttacheFileName and SMSTemplate_Id, start empty rather than null,
        /// unlike the other string members, which start null.
        /// </summary>
        public string Subject { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string Alert_To { get; set; } = string.Empty;
        public string Alert_CC { get; set; } = string.Empty;
        public string Alert_BCC { get; set; } = string.Empty;
        public int Alert_From { get; set; }
        public int Ref_Id1 { get; set; }
        public int Ref_Id2 { get; set; }
        public string AttacheFileName { get; set; } = string.Empty;
        public int Transaction_Id { get; set; }
        public int TrayId { get; set; }
        public string Documents { get; set; }
        public string Client_PostBack_URL { get; set; }
        public int Token_Id { get; set; }
        public string Display_SrNo { get; set; }
        public int WOHTMLPDF { get; set; }
        public int DocType_Id { get; set; }
        public string SMSTemplate_Id { get; set; } = string.Empty;
        public string Base_URL { get; set; }
        public int Template_Type { get; set; }
        public string JSON { get; set; }


    }
}
