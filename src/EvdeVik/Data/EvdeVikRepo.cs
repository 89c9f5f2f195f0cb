/*
 * Runs stored procedures for the alert and campaign jobs over one configured SQL Server connection
 * string, which the constructor reads once. The read methods pass an empty parameter set to
 * GetMultipleResultSetsAsync and return every result set as a DataSet; they log success, or log a
 * failure and rethrow it. The update methods map fields of an alert object to named parameters and
 * return the row count from ExecuteStoredProcedureWithParamsAsync, without logging. Each call
 * opens and disposes its own connection, so calls share only the connection string and logger, and
 * no call order is required.
 */
using EvdeVik.Entity;
using System.Data;
using System.Data.SqlClient;

namespace EvdeVik.Data
{
    public class EvdeVikRepo : IEvdeVikRepo
    {
        private readonly string _connectionString;
        private readonly ILogger<EvdeVikRepo> _logger;

        public EvdeVikRepo(
            IConfiguration config,
            ILogger<EvdeVikRepo> logger)
        {
            // Throws during construction when the named connection string is absent, so a
            // misconfigured host fails when this repository is created rather than on its first
            // query.
            _connectionString =
                config.GetConnectionString("PeltabexHRAlerts")
                ?? throw new InvalidOperationException(
                    "Connection string 'PeltabexHRAlerts' not found.");

            _logger = logger;
        }

        public async Task<DataSet> GetPendingAlerts()
        {

            // An empty dictionary adds no parameters to the command. The procedure name is
            // database-qualified with an empty schema part, so the login's default schema resolves
            // it.
            var parameters = new Dictionary<string, object> { };

            try
            {
                var result = await GetMultipleResultSetsAsync("PeltabexAlerts..SP_Web_GetPendingAlerts", parameters);

                _logger.LogInformation(
              EvdeVik.Helpers.SerilogConfig.LogEvents.Alerts,
                    "SP_Web_GetPendingAlerts completed successfully.");

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(EvdeVik.Helpers.SerilogConfig.LogEvents.Alerts,
                    ex, "Error executing SP_Web_GetPendingAlerts");
                // A bare throw rethrows the original exception with its stack trace intact, after
                // it has been logged under the Alerts event id.
                throw;
            }
        }
        public async Task<DataSet> GetCampaignDocument()
        {
            var parameters = new Dictionary<string, object> { };
            try
            {
                var result = await GetMultipleResultSetsAsync("PeltabexAlerts..SP_Web_Get_CampaignDocument", parameters);

                _logger.LogInformation(
              EvdeVik.Helpers.SerilogConfig.LogEvents.Alerts,
                    "SP_Web_Get_CampaignDocument completed successfully.");

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(EvdeVik.Helpers.SerilogConfig.LogEvents.Alerts,
                    ex, "Error executing SP_Web_Get_CampaignDocument");
                throw;
            }
        }
        public async Task<int> UpdateProcessTransaction(PendingAlert alert)
        {
            // A null Remark reaches the procedure as SQL NULL through the helper's DBNull
            // conversion. There is no try/catch here, so failures propagate to the caller without
            // being logged.
            var parameters = new Dictionary<string, object>
            {
                { "@Transaction_Id", alert.Transaction_Id },
                { "@Status",  alert.Status },
                 { "@Remark",alert.Remark }

            };

            var rows = await ExecuteStoredProcedureWithParamsAsync(
                "PeltabexAlerts..SP_Web_ProcessTransaction", parameters);

            return rows;
        }
        public async Task<int> UpdateAlertTray(PendingAlert alert)
        {
            // TrayStatus and Mode are always sent as 1; from the alert, only TrayId and Remark are
            // used.
            var parameters = new Dictionary<string, object>
            {
                { "@TrayId", alert.TrayId },
                { "@TrayStatus",  1 },
                    { "@Mode",  1 },
                 { "@remark",alert.Remark }

            };


            var rows = await ExecuteStoredProcedureWithParamsAsync(
                "PeltabexAlerts..SP_web_UpdateAlertTray", parameters);

            return rows;
        }
        public async Task<int> CampaignDocument_Update(DocumentAlert alert)
        {
            // UserId and Remark are strings and may be null, which the helper sends as SQL NULL.
            // The Module_Id property goes out under the name @ModuleId.
            var parameters = new Dictionary<string, object>
            {
                { "@SrNo", alert.SrNo },
                { "@Remark",  alert.Remark },
                  { "@Status",  alert.Status },
                    { "@UserId",  alert.UserId },
                   { "@Event_Id",  alert.Event_Id },
                   { "@ModuleId",  alert.Module_Id }
            };

            var rows = await ExecuteStoredProcedureWithParamsAsync(
                "PeltabexAlerts..SP_Web_CampaignDocument_Update", parameters);

            return rows;
        }
        public async Task<DataSet> AutoAlert()
        {

            var parameters = new Dictionary<string, object> { };

            try
            {
                var result = await GetMultipleResultSetsAsync("PeltabexAlerts..Sp_Web_AutoAlert", parameters);

                _logger.LogInformation(
              EvdeVik.Helpers.SerilogConfig.LogEvents.Alerts,
                    "Sp_Web_AutoAlert completed successfully.");

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(EvdeVik.Helpers.SerilogConfig.LogEvents.Alerts,
                    ex, "Error executing Sp_Web_AutoAlert");
                throw;
            }
        }
        public async Task<DataSet> TriggerEventConfig()
        {

            var parameters = new Dictionary<string, object> { };

            try
            {
                var result = await GetMultipleResultSetsAsync("PeltabexAlerts..SP_TR_EventConfig_Execute", parameters);

                _logger.LogInformation(
              EvdeVik.Helpers.SerilogConfig.LogEvents.Alerts,
                    "SP_TR_EventConfig_Execute completed successfully.");

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(EvdeVik.Helpers.SerilogConfig.LogEvents.Alerts,
                    ex, "Error executing SP_TR_EventConfig_Execute");
                throw;
            }
        }

        /// <summary>
        /// Fills one DataSet with every result set the procedure returns, with a default timeout of
        /// 300 seconds; for example, a procedure with two SELECTs yields Tables[0] and Tables[1].
        /// </summary>
        private async Task<DataSet> GetMultipleResultSetsAsync(
    string procedureName,
    Dictionary<string, object> parameters,
    int timeoutSeconds = 300)
        {
            var dataSet = new DataSet();

            await using var connection = new SqlConnection(_connectionString);
            await using var command = new SqlCommand(procedureName, connection)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = timeoutSeconds
            };
            // Null values become DBNull.Value, so the parameter is sent as SQL NULL instead of
            // being left without a value.
            foreach (var param in parameters)
                command.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);

            // Because the connection is opened before Fill, the adapter leaves it open, and the
            // await using disposal closes it when the method returns.
            await connection.OpenAsync();

            using var adapter = new SqlDataAdapter(command);

            // SqlDataAdapter.Fill is synchronous, so Task.Run moves the blocking call onto a
            // thread-pool thread instead of holding the caller's thread.
            await Task.Run(() => adapter.Fill(dataSet));

            return dataSet;
        }


        // Generic method to execute stored procedure with parameters
        private async Task<int> ExecuteStoredProcedureWithParamsAsync(string procedureName, Dictionary<string, object> parameters, int timeoutSeconds = 300)
        {
            // Returns the rows-affected count from ExecuteNonQueryAsync, which is -1 if the
            // procedure sets NOCOUNT ON. The default timeout is 300 seconds.
            await using var connection = new SqlConnection(_connectionString);
            await using var command = new SqlCommand(procedureName, connection)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = timeoutSeconds
            };

            // Handle parameters - support DataTable as table-valued parameter
            foreach (var param in parameters)
            {
                // Marking the parameter Structured is what makes SQL Server read the DataTable as
                // a table-valued parameter. Its column order and types must match the table type
                // the procedure declares.
                if (param.Value is DataTable dataTable)
                {
                    var tableParam = command.Parameters.AddWithValue(param.Key, dataTable);
                    tableParam.SqlDbType = SqlDbType.Structured;
                }
                else
                {
                    command.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
                }
            }

            await connection.OpenAsync();
            return await command.ExecuteNonQueryAsync();
        }
    }
}
