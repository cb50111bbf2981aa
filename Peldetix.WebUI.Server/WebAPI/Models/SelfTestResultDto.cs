/*
 * Self test progress: the number of tests, how many have finished, and one output line.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public record SelfTestResultDto(int TestCount, int TestFinished, string Line);
}
