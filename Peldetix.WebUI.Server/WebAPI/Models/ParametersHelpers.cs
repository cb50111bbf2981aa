using Peldetix.Service.Models;

namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public static class ParametersHelpers
    {
        /// <summary>
        /// Parameters of a dialog that asks the user to confirm; the client answers with the id.
        /// </summary>
        public static ParametersDictionary GetProcessingConfirmDialog(string confirmationId, string message)
        {
            return new ParametersDictionary
            {
                ["confirmationId"] = confirmationId,
                ["message"] = message
            };
        }
    }
}
