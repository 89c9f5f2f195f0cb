using EvdeVik.Entity;
using System.Data;

namespace EvdeVik.Data
{
    /// <summary>
    /// Data access for the alert and campaign jobs, all against the PeltabexHRAlerts connection.
    /// </summary>
    public interface IEvdeVikRepo
    {
        Task<int> UpdateProcessTransaction(PendingAlert alert);
        Task<DataSet> GetCampaignDocument();
        Task<DataSet> GetPendingAlerts();
        Task<int> CampaignDocument_Update(DocumentAlert alert);
        Task<int> UpdateAlertTray(PendingAlert alert);

        Task<DataSet> AutoAlert();
        Task<DataSet> TriggerEventConfig();
    }

}
