using EvdeVik.Entity;
using System.Data;

namespace EvdeVik.Data
{
    /// <summary>
    /// Data access for the salary, leave, attendance and push notification jobs; the procedures
    /// live in several databases reached through one connection string.
    /// </summary>
    public interface IHRMRepository
    {
        /// <summary>
        /// Executes SP_Web_Call_Salary_UsingService stored procedure
        /// </summary>
        Task CallSalaryAsync();

        /// <summary>
        /// Executes SP_Web_AutoRun stored procedure
        /// </summary>
        Task CallLeaveAsync();
      
        /// <summary>
        /// Executes SP_GetImport_Attendance_Dtls stored procedure
        /// </summary>
        Task<DataSet> GetApiCredentialsAsync();
        Task<DataSet> GetActiveEmployeeslistAsync(int guid);
        Task<int> ImportAttendanceAPIDataAsync(DataTable dtAttendanceAPIData);
        Task<DataSet> CallFirebaseNotificationAsync();

        Task<DataSet> UpdateFirebasestatusAsync(FirebaseappStatuschange objData);
    }
}
