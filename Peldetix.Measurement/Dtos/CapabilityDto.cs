/*
 * One capability of a device profile, given as the four codes a profile lists.
 */
namespace Peldetix.Measurement.Dtos;

public record CapabilityDto(int Code1, int Code2, int Code3, int Code4);
