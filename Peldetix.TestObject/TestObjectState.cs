/*
 * Remembers the last tap index for each winding of one test object, with one array slot per
 * winding, all starting at zero.
 */
namespace Peldetix.TestObject;

public class TestObjectState(string testObjectId, int windingCount)
{
    public string TestObjectId { get; } = testObjectId;

    public int[] LastTapPositionIndices { get; } = new int[windingCount];

    /// <summary>
    /// Only the winding index is checked here; the tap index is stored as given, with no range
    /// check.
    /// </summary>
    public void UpdateTapPosition(int windingIndex, int tapIndex)
    {
        if (windingIndex < 0 || windingIndex >= LastTapPositionIndices.Length)
            throw new ArgumentOutOfRangeException(nameof(windingIndex), windingIndex, "Winding index is out of range.");

        LastTapPositionIndices[windingIndex] = tapIndex;
    }
}
