/*
 * A measurement or request got a parameter, setting or model it cannot work with.
 */
namespace Peldetix.Service.Models;

public class ParameterException : Exception
{
    public ParameterException(string message) : base(message)
    {
    }
}
