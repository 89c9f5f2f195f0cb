namespace EvdeVik.Entity
{
    /// <summary>
    /// One punch as the attendance device API returns it.
    /// </summary>
    public class AttendenceDetails
    {
        public string EnrollId { get; set; }
        public DateTime PunchTime { get; set; }
    }
}
