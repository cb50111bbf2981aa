/*
 * Wraps an optional elapsed time in seconds, which is null unless passed in.
 */
namespace Peldetix.MeasurementMethod.Dtos;

public class TimerDto
{
    public TimerDto()
    {
    }

    public TimerDto(double? elapsedSeconds)
    {
        ElapsedSeconds = elapsedSeconds;
    }

    public double? ElapsedSeconds { get; set; }
}
