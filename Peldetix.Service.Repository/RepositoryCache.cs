/*
 * Holds one size-limited MemoryCache; with SizeLimit set, each entry added must declare a Size,
 * and compaction evicts about a fifth.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Peldetix.Service.Repository;

public class RepositoryCache
{
    public MemoryCache Cache { get; } = new(new MemoryCacheOptions
    {
        SizeLimit = 100,
        CompactionPercentage = 0.20,
        ExpirationScanFrequency = TimeSpan.FromMinutes(2)
    });
}
