namespace EvdeVik.Helpers.Common
{
    /// <summary>
    /// Outcome of one send or API call: IsSuccess sets the alert's or document's status and
    /// ClientMessage becomes its remark.
    /// </summary>
    public class BaseResponse
    {
        public bool IsSuccess { get; set; }
        public string ClientMessage { get; set; }
    }
}
