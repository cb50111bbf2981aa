/*
 * Wraps one transformer winding together with its index in the transformer so that tap changer
 * details and tap change messages can be produced for it. The tap count, tap changer and type are
 * read from the winding on every access. The current tap index is kept here and feeds the
 * parameterless message overload, which reports a move from that tap to itself.
 */
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.Dtos;

namespace Peldetix.TestObject;

public class TapController
{
    public TapController(int windingIndex, TransformerWinding winding)
    {
        WindingIndex = windingIndex;
        Winding = winding;
    }

    public int WindingIndex { get; set; }

    public TransformerWinding Winding { get; }

    public int TapsCount => Winding.Taps.Length;

    public TapChanger? TapChanger => Winding.TapChanger;

    public bool HasTapChanger => Winding.HasTapChanger();

    public TapChangerType TapChangerType
    {
        get
        {
            // A tap changer counts only when a TapChanger object is present and the winding has
            // more than one tap, so the null-forgiving read below never sees null.
            if (!HasTapChanger) return TapChangerType.None;

            return TapChanger!.Type;
        }
    }

    public int ActualTapIndex { get; set; }

    public TapChangerDto CreateTapChangerMessage() => CreateTapChangerMessage(ActualTapIndex, ActualTapIndex);

    /// <summary>
    /// Both indices are checked against the winding's tap array before any label is read, so a bad
    /// index throws ArgumentOutOfRangeException rather than an array error; with 5 taps, index 5 or
    /// -1 throws.
    /// </summary>
    public TapChangerDto CreateTapChangerMessage(int actualTapIndex, int nextTapIndex)
    {
        if (actualTapIndex < 0 || actualTapIndex >= TapsCount)
            throw new ArgumentOutOfRangeException(nameof(actualTapIndex), actualTapIndex, "Tap index is out of range.");

        if (nextTapIndex < 0 || nextTapIndex >= TapsCount)
            throw new ArgumentOutOfRangeException(nameof(nextTapIndex), nextTapIndex, "Tap index is out of range.");

        return new TapChangerDto
        {
            WindingIndex = WindingIndex,
            FromTapIndex = actualTapIndex,
            ToTapIndex = nextTapIndex,
            FromTapLabel = GetTapLabel(actualTapIndex),
            ToTapLabel = GetTapLabel(nextTapIndex)
        };
    }

    private string GetTapLabel(int tapIndex) => Winding.Taps[tapIndex].Label;
}
