namespace EvdeVik.Entity
{
    /// <summary>
    /// Marks one pushed alert as sent for the employee it was meant for.
    /// </summary>
    public class FirebaseappStatuschange
    {
        public string EmpId { get; set; }
        public int Alert_Log_Id { get; set; }
    }
}
