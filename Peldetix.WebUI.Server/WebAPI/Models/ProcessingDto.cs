/*
 * Tells the client what to do next, with optional parameters; Done is one shared instance that has
 * no parameters.
 */
using Peldetix.Service.Models;

namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public record ProcessingDto(ProcessingType Type, ParametersDictionary? Parameters)
    {
        /// <summary>
        /// Nothing more to do.
        /// </summary>
        public static ProcessingDto Done { get; } = new(ProcessingType.Done, null);
    }
}
