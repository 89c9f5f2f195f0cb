/*
 * Quartz job that pulls attendance punches from an HTTP endpoint, with one request per active
 * employee, and imports them through the HRM repository. It reads one credentials row, works out a
 * date range, loads the employee list, then for each employee fetches and deserializes the JSON
 * and imports it as a DataTable tagged with the GUID. It stops quietly when credentials or
 * employees are missing. Any other exception is logged under AttendancePush and rethrown so that
 * Quartz records the failure.
 */
using EvdeVik.Data;
using EvdeVik.Entity;
using static EvdeVik.Helpers.SerilogConfig;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace EvdeVik.Jobs.AttendanceJob
{
    [DisallowConcurrentExecution]
    public class AttendancePushJob : IJob
    {
        private readonly ILogger<AttendancePushJob> _logger;
        private readonly IHRMRepository _hrrepo;

        public AttendancePushJob(
            ILogger<AttendancePushJob> logger,
            IHRMRepository hrrepo)
        {
            _logger = logger;
            _hrrepo = hrrepo;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            _logger.LogInformation(LogEvents.AttendancePush, "AttendancePushJob Started at {Time}", DateTime.Now);
            try
            {
                #region 1. Fetch API Credentials
                var ds = await _hrrepo.GetApiCredentialsAsync();
                if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    _logger.LogInformation(LogEvents.AttendancePush, "AttendancePushJob - Null Credentials, Job stopping.");
                    return;
                }

                // Only the first credentials row is used. A DBNull in DownloadForDaysBack or GUID
                // makes Convert.ToInt32 throw, while a DBNull in the string columns gives an empty
                // string.
                var row = ds.Tables[0].Rows[0];
                string attendenceUrl = row["AttendenceUrl"].ToString();
                string userName = row["UserName"].ToString();
                string password = row["Password"].ToString();
                int daysBack = Convert.ToInt32(row["DownloadForDaysBack"]);
                int guid = Convert.ToInt32(row["GUID"]);

                _logger.LogInformation(LogEvents.AttendancePush, "DwnloadForDaysBack: {Days}", daysBack);

                // daysBack is added, not subtracted, so a stored -7 starts the range seven days
                // before now. A positive value would put the start after the end.
                DateTime startDateTime = DateTime.Now.AddDays(daysBack);
                // In a custom format the slash is the current culture's date separator, so this
                // output follows the thread culture.
                string startDate = startDateTime.ToString("yyyy/MM/dd");
                DateTime endDateTime = DateTime.Now;
                string endDate = endDateTime.ToString("yyyy/MM/dd");

                _logger.LogInformation(LogEvents.AttendancePush, "StartDate: {Start} EndDate: {End}", startDate, endDate);
                #endregion

                #region 2. Fetch Active Employees
                var employeeDs = await _hrrepo.GetActiveEmployeeslistAsync(guid);
                if (employeeDs == null || employeeDs.Tables.Count == 0 || employeeDs.Tables[0].Rows.Count == 0)
                {
                    _logger.LogInformation(LogEvents.AttendancePush, "AttendancePushJob - No active employees found, Job stopping.");
                    return;
                }

                var employeeTable = employeeDs.Tables[0];
                _logger.LogInformation(LogEvents.AttendancePush, "Total Employees: {Count}", employeeTable.Rows.Count);
                #endregion

                #region 3. Loop Each Employee
                // A single WebClient is reused for every employee and disposed when Execute
                // returns. DownloadString blocks on each request, and a failed request ends the
                // loop for all remaining employees through the catch.
                using var wb = new WebClient();
                foreach (DataRow emp in employeeTable.Rows)
                {
                    // The employee code is sent to the endpoint as its enrollid.
                    string enrollId = emp["Emp_Code"].ToString();

                    // Values are escaped into the query, and attendenceUrl must already end with
                    // "?" or "&". The password is masked only in the logged copy.
                    string downloadUrl = $"{attendenceUrl}Startdate={startDate}&enddate={endDate}&username={Uri.EscapeDataString(userName)}&password={Uri.EscapeDataString(password)}&enrollid={Uri.EscapeDataString(enrollId)}";
                    string loggedUrl = $"{attendenceUrl}Startdate={startDate}&enddate={endDate}&username={userName}&password=*****&enrollid={enrollId}";

                    _logger.LogInformation(LogEvents.AttendancePush, "EnrollId: {EnrollId} DownloadUrl: {Url}", enrollId, loggedUrl);

                    string response = wb.DownloadString(downloadUrl);
                    _logger.LogInformation(LogEvents.AttendancePush, "EnrollId: {EnrollId} Response: {Response}", enrollId, response);

                    // A body of null deserializes to null and is skipped below. A body that is not
                    // a JSON array throws.
                    var attendanceList = JsonConvert.DeserializeObject<List<AttendenceDetails>>(response);
                    _logger.LogInformation(LogEvents.AttendancePush, "EnrollId: {EnrollId} Count: {Count}", enrollId, attendanceList?.Count ?? 0);

                    if (attendanceList != null && attendanceList.Count > 0)
                    {
                        var dt = ConvertToDataTable(attendanceList, guid);
                        // Each employee is imported on its own, so employees imported earlier in
                        // this run are not undone if a later one fails.
                        var importResult = await _hrrepo.ImportAttendanceAPIDataAsync(dt);
                        _logger.LogInformation(LogEvents.AttendancePush, "EnrollId: {EnrollId} Import Result: {Result}", enrollId, importResult);
                    }
                }
                #endregion

                _logger.LogInformation(LogEvents.AttendancePush, "AttendancePushJob Completed at {Time}", DateTime.Now);
            }
            catch (Exception ex)
            {
                _logger.LogError(LogEvents.AttendancePush, ex, "AttendancePushJob Error: {Message}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds one column per public property of AttendenceDetails, unwrapping Nullable types
        /// because DataColumn cannot hold them, and stores null values as DBNull. The GUID column
        /// is appended last, so AttendenceDetails must not have its own property named GUID, or Add
        /// throws.
        /// </summary>
        private DataTable ConvertToDataTable(List<AttendenceDetails> list, int guid)
                {
                    DataTable dt = new DataTable();
                    PropertyInfo[] props = typeof(AttendenceDetails).GetProperties();
                    foreach (var prop in props)
                        dt.Columns.Add(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);

                    dt.Columns.Add(new DataColumn("GUID", typeof(int)) { DefaultValue = guid });

                    foreach (var item in list)
                    {
                        var row = dt.NewRow();
                        foreach (var prop in props)
                            row[prop.Name] = prop.GetValue(item) ?? DBNull.Value;

                        row["GUID"] = guid;
                        dt.Rows.Add(row);
                    }
                    return dt;
                }
    }
}
