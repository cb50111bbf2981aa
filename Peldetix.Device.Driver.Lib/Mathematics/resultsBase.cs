/*
 * Declares resultsBase as an empty public class with no members.
 */
namespace Peldetix.Device.Driver.Lib.Mathematics
{
    public class resultsBase
    {
    }
}
