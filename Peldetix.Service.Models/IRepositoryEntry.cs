/*
 * Anything stored as one document in the repository: its id and the revision that the next write
 * must name.
 */
namespace Peldetix.Service.Models;

public interface IRepositoryEntry
{
    string Id { get; }

    string? Revision { get; set; }
}
