/*
 * Runs HR stored procedures for the salary, leave, attendance import and notification jobs, using
 * the same configured connection string as the alert repository. Each public method logs a start
 * message under a job-specific event id and delegates to one of three private helpers: plain
 * execution, a multi-result DataSet fill, or a parameterized non-query with table-valued support.
 * On failure it logs and rethrows, so callers see the original exception.
 * UpdateFirebasestatusAsync departs from this pattern: it builds its own command with
 * string-valued parameters and a shorter timeout, and it logs no completion. Every call opens and
 * disposes its own connection, so calls share only the connection string and logger.
 */
using EvdeVik.Entity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace EvdeVik.Data
{
    // ADO.NET Implementation
    public class HRMRepository : IHRMRepository
    {
        private readonly string _connectionString;
        private readonly ILogger<HRMRepository> _logger;

        public HRMRepository(
            IConfiguration config,
            ILogger<HRMRepository> logger)
        {
            // A missing connection string throws here, during construction, so dependency
            // resolution fails instead of the first job run.
            _connectionString =
                config.GetConnectionString("PeltabexHRAlerts")
                ?? throw new InvalidOperationException(
                    "Connection string 'PeltabexHRAlerts' not found.");

            _logger = logger;
        }

        /// <summary>
        /// Calls SP_Web_Call_Salary_UsingService stored procedure
        /// </summary>
        public async Task CallSalaryAsync()
        {
            // Start and completion messages share the Salary event id, so a start entry with no
            // matching completion marks a run that failed or has not finished.
            _logger.LogInformation(
                EvdeVik.Helpers.SerilogConfig.LogEvents.Salary,
                "Executing SP_Web_Call_Salary_UsingService");

            try
            {
                // Uses the parameterless helper, which discards the row count; only an exception
                // tells the caller something went wrong.
                await ExecuteStoredProcedureAsync("H2KHR..SP_Web_Call_Salary_UsingService");

                _logger.LogInformation(
                    EvdeVik.Helpers.SerilogConfig.LogEvents.Salary,
                    "SP_Web_Call_Salary_UsingService completed successfully.");
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    EvdeVik.Helpers.SerilogConfig.LogEvents.Salary,
                    ex,
                    "Error executing SP_Web_Call_Salary_UsingService");

                // throw; keeps the original stack trace after logging, so the caller can still
                // handle or report the failure.
                throw;
            }
        }

        /// <summary>
        /// Calls SP_Web_AutoRun stored procedure
        /// </summary>
        public async Task CallLeaveAsync()
        {
            _logger.LogInformation(
                EvdeVik.Helpers.SerilogConfig.LogEvents.Leave,
                "Executing SP_Web_AutoRun");

            try
            {
                // Follows the same start, run and complete pattern as CallSalaryAsync, logged
                // under the Leave event id, and calls the procedure without parameters.
                await ExecuteStoredProcedureAsync("H2KHR..SP_Web_AutoRun");

                _logger.LogInformation(
                    EvdeVik.Helpers.SerilogConfig.LogEvents.Leave,
                    "SP_Web_AutoRun completed successfully.");
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    EvdeVik.Helpers.SerilogConfig.LogEvents.Leave,
                    ex,
                    "Error executing SP_Web_AutoRun");

                throw;
            }
        }

        /// <summary>
        /// Calls SP_GetImport_Attendance_Dtls stored procedure
        /// </summary>
        public async Task<DataSet> GetApiCredentialsAsync()
        {
            _logger.LogInformation(
                  EvdeVik.Helpers.SerilogConfig.LogEvents.AttendancePush,
                "Executing SP_GetImport_Attendance_Dtls");

            try
            {
                // Passes an empty parameter dictionary and an explicit 300-second timeout. The
                // returned DataSet holds one DataTable for each result set the procedure selects.
                var result = await GetMultipleResultSetsAsync(
            "Attendance_ForPeltabex..SP_GetImport_Attendance_Dtls",
            new Dictionary<string, object>(), 300);

                _logger.LogInformation(
                EvdeVik.Helpers.SerilogConfig.LogEvents.AttendancePush,
                    "SP_GetImport_Attendance_Dtls completed successfully.");
                return result;

            }
            catch (Exception ex)
            {
                _logger.LogError(
                EvdeVik.Helpers.SerilogConfig.LogEvents.AttendancePush,
                    ex,
                    "Error executing SP_GetImport_Attendance_Dtls");

                throw;
            }
        }

        /// <summary>
        /// Calls SP_GetActiveEmployeeslist stored procedure
        /// </summary>
        public async Task<DataSet> GetActiveEmployeeslistAsync(int guid)
        {
            // The guid value is written as a structured log property named Guid, so log queries
            // can filter on it.
            _logger.LogInformation(
            EvdeVik.Helpers.SerilogConfig.LogEvents.AttendancePush,
                "Executing SP_GetActiveEmployeeslist GUID: {Guid}", guid);

            try
            {

                // The int argument is sent as @GUID, and AddWithValue infers an int parameter type
                // from it.
                var parameters = new Dictionary<string, object>
                {
                    { "@GUID", guid }
                };

                var result = await GetMultipleResultSetsAsync(
            "Attendance_ForPeltabex..SP_GetActiveEmployeeslist",
                   parameters, 300);


                _logger.LogInformation(
                EvdeVik.Helpers.SerilogConfig.LogEvents.AttendancePush,
                    "SP_GetActiveEmployeeslist completed successfully.");

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                EvdeVik.Helpers.SerilogConfig.LogEvents.AttendancePush,
                    ex,
                    "Error executing SP_GetActiveEmployeeslist");

                throw;
            }
        }

        public async Task<DataSet> CallFirebaseNotificationAsync()
        {

            // The start, completion and error entries in this method use the Leave event id, not
            // AttendancePush.
            _logger.LogInformation(
                EvdeVik.Helpers.SerilogConfig.LogEvents.Leave,
              "Executing SP_GetImport_Attendance_Dtls");

            try
            {

                // Runs the notification procedure with no parameters and a 300-second timeout, and
                // returns its result sets for the caller to process.
                var result = await GetMultipleResultSetsAsync("H2KHR..SP_APk_Firebase_Notification_service", new Dictionary<string, object>(), 300);

                _logger.LogInformation(
                    EvdeVik.Helpers.SerilogConfig.LogEvents.Leave,
                    "SP_APk_Firebase_Notification_service completed successfully.");

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(
             EvdeVik.Helpers.SerilogConfig.LogEvents.Leave,
                    ex,
                 "Error executing SP_APk_Firebase_Notification_service");

                throw;
            }
        }
        public async Task<DataSet> UpdateFirebasestatusAsync(FirebaseappStatuschange objData)
        {
            _logger.LogInformation(
             EvdeVik.Helpers.SerilogConfig.LogEvents.AttendancePush,
               "Executing SP_APk_Firebase_StatusUpdate");
            try
            {
                 string spName = "H2KHR..SP_APk_Firebase_StatusUpdate";
                 DataSet ds = new DataSet();
                try
                {

                    // Parameter keys are stored without the @ prefix, which the loop adds. Every
                    // value is converted with ToString, so SQL Server converts the text to the
                    // procedure's declared parameter types; for example, an EmpId of 42 is sent as
                    // '42'.
                    var @params = new Dictionary<string, object>();
                    @params.Add("EmpId", objData.EmpId);
                    @params.Add("Alert_Log_Id", objData.Alert_Log_Id);

                    using (var con = new SqlConnection(_connectionString))
                    {
                        // Opening the connection before Fill means the adapter does not close it
                        // itself; the using block on con closes it instead.
                        await con.OpenAsync();
                        await using var cmd = con.CreateCommand();
                        cmd.CommandType = CommandType.StoredProcedure;
                        // This command uses a 180-second timeout, not the 300-second default of
                        // the shared helpers.
                        cmd.CommandTimeout = 180;
                        cmd.CommandText = spName;
                        cmd.Parameters.Clear();
                        foreach (var item in @params)
                            cmd.Parameters.AddWithValue("@" + item.Key, item.Value.ToString());
                        using (var sda = new SqlDataAdapter(cmd))
                        {
                            // Fill runs on a thread-pool thread because it has no async form. If
                            // the procedure selects nothing, ds comes back with zero tables.
                            await Task.Run(() => sda.Fill(ds));
                        }
                    }
                }
                catch (Exception)
                {
                    // Exceptions pass unchanged to the outer handler, which logs them under
                    // AttendancePush and rethrows. Nothing is logged on success.
                    throw;
                }
                return ds;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                EvdeVik.Helpers.SerilogConfig.LogEvents.AttendancePush,
                    ex,
                    "Error executing SP_APk_Firebase_StatusUpdate");

                throw;
            }
        }

        /// <summary>
        /// Generic method to execute stored procedures
        /// </summary>
        private async Task<int> ExecuteStoredProcedureWithParamsAsync(string procedureName, Dictionary<string, object> parameters, int timeoutSeconds = 300)
        {
            // Same shape as the helper in EvdeVikRepo; changes to parameter handling
            // belong in both.
            await using var connection = new SqlConnection(_connectionString);
            // Returns the rows-affected count from ExecuteNonQueryAsync, which is -1 when the
            // procedure sets NOCOUNT ON. The default timeout is 300 seconds.
            await using var command = new SqlCommand(procedureName, connection)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = timeoutSeconds
            };

            // Handle parameters
            foreach (var param in parameters)
            {
                // SqlDbType.Structured makes SQL Server read the DataTable as a table-valued
                // parameter. Its column order and types must match the table type the procedure
                // declares.
                if (param.Value is DataTable dataTable)
                {
                    var tableParam = command.Parameters.AddWithValue(param.Key, dataTable);
                    tableParam.SqlDbType = SqlDbType.Structured;
                }
                else
                {
                    // Null values become DBNull.Value, so the procedure receives SQL NULL rather
                    // than a parameter with no value.
                    command.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
                }
            }

            await connection.OpenAsync();
            return await command.ExecuteNonQueryAsync();
        }

        public async Task<int> ImportAttendanceAPIDataAsync(DataTable dtAttendanceAPIData)
        {
            _logger.LogInformation(
               EvdeVik.Helpers.SerilogConfig.LogEvents.AttendancePush,
                "Executing SP_Web_ImportAttendanceAPIData");

            try
            {
                // The whole DataTable goes as one table-valued parameter, so every row is imported
                // in a single procedure call. An empty table still runs the procedure, with zero
                // rows.
                var parameters = new Dictionary<string, object>
            {
                { "@AttendenceData", dtAttendanceAPIData }
            };

                var rows = await ExecuteStoredProcedureWithParamsAsync("Attendance_ForPeltabex..SP_Web_ImportAttendanceAPIData", parameters, 300);

                _logger.LogInformation(
                    EvdeVik.Helpers.SerilogConfig.LogEvents.AttendancePush,
                    "SP_Web_ImportAttendanceAPIData completed. Rows affected: {Rows}",
                    rows);

                // The logged and returned count is whatever the server reports, so -1 is possible
                // if the procedure turns row counting off.
                return rows;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    EvdeVik.Helpers.SerilogConfig.LogEvents.AttendancePush,
                    ex,
                    "Error executing SP_Web_ImportAttendanceAPIData");

                throw;
            }
        }

        /// <summary>
        /// Generic method to execute stored procedure without parameters
        /// </summary>
        private async Task ExecuteStoredProcedureAsync(string procedureName, int timeoutSeconds = 300)
        {
            // Opens a fresh connection per call. The await using declarations dispose the command
            // and then the connection when the method ends, even on failure.
            await using var connection = new SqlConnection(_connectionString);
            await using var command = new SqlCommand(procedureName, connection)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = timeoutSeconds
            };

            await connection.OpenAsync();
            // The row count is discarded, so callers learn only whether the call succeeded or
            // threw.
            await command.ExecuteNonQueryAsync();
        }

        // Generic method to execute stored procedures that return multiple result sets in a DataSet
        private async Task<DataSet> GetMultipleResultSetsAsync(string procedureName, Dictionary<string, object> parameters, int timeoutSeconds = 300)
        {
            // The adapter names the result tables Table, Table1, Table2 and so on, so callers
            // index them by position.
            var dataSet = new DataSet();

            await using var connection = new SqlConnection(_connectionString);
            await using var command = new SqlCommand(procedureName, connection)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = timeoutSeconds
            };

            // Null values become DBNull.Value. DataTable values are not marked Structured here,
            // unlike in ExecuteStoredProcedureWithParamsAsync.
            foreach (var param in parameters)
                command.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);

            // Because the connection is opened explicitly, Fill does not close it; the await using
            // disposal does.
            await connection.OpenAsync();

            using var adapter = new SqlDataAdapter(command);

            // Fill will populate all result sets into the DataSet as separate DataTables
            await Task.Run(() => adapter.Fill(dataSet));

            return dataSet;
        }
    }
}
