/*
 * Contract for an update log: its file path, a start header and message entries.
 */
namespace Peldetix.Service.Device
{
    public interface IUpdateLogService
    {
        string UpdateLogFile { get; }
        void WriteStartHeader();
        void WriteEntry(string message);
    }
}
