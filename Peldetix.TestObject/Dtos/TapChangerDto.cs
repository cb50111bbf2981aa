/*
 * Message describing a tap change on one winding, from one tap to another with both labels, plus
 * timing, automatic, confirmation and completion fields that the caller sets.
 */
namespace Peldetix.TestObject.Dtos;


public class TapChangerDto
{
    public int WindingIndex { get; set; }

    public int FromTapIndex { get; set; }

    public int ToTapIndex { get; set; }

    public string FromTapLabel { get; set; } = string.Empty;

    public string ToTapLabel { get; set; } = string.Empty;

    public int? RemainingSeconds { get; set; }

    public bool IsAutomatic { get; set; }

    public bool NeedConfirmation { get; set; }

    public bool Done { get; set; }
}
