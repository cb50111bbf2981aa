namespace Peldetix.WebUI.Server.WebAPI.Models
{
    /// <summary>
    /// What the client does next after a service code or a device event.
    /// </summary>
    public enum ProcessingType
    {
        Done,
        ConfirmationDialog,
        SelfTest,
        BuiltInTest,
        UpdateCalibDueDate
    }
}
