/*
 * Base for measurement method info built on a pair of windings, an H side and an X side. The
 * constructor creates a TapController for each side and fixes the available phases and the
 * alternative phase connection flag. Initialize must be called next to resolve the winding
 * combination and then the vector group. TrTrafoCombinationKz and ConnectionAlternatives are
 * computed on first access and then reused.
 */
using Peldetix.Device.TransformerTable.Standard;
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.TestObject.DbModels;

namespace Peldetix.TestObject;

public abstract class TransformerMethodInfo : TestObjectMethodInfo
{
    private TrafoCombinationsKZ? _trafoCombinationsKZ;
    private List<ePPPN>? _connectionAlternatives;
    private readonly bool _isDelta13;

    protected TransformerMethodInfo(TransformerModel testObject, int hSideWindingIndex, int xSideWindingIndex)
       : base(testObject)
    {
        Transformer = testObject;

        HSideWindingIndex = hSideWindingIndex;
        XSideWindingIndex = xSideWindingIndex;
        // The flag is read only once, here, so later changes to the transformer's
        // UseAlternativePhaseConnection do not reach this instance.
        _isDelta13 = Transformer.UseAlternativePhaseConnection;
        HSideTapController = new TapController(HSideWindingIndex, Transformer.Windings[HSideWindingIndex]);
        XSideTapController = new TapController(XSideWindingIndex, Transformer.Windings[XSideWindingIndex]);
        AvailablePhases = Transformer.GetAvailablePhases();
    }

    /// <summary>
    /// The order matters: GetVectorGroups reads TrafoCombination, so the combination must be set
    /// first, and until this runs both properties are unset.
    /// </summary>
    public virtual void Initialize()
    {
        TrafoCombination = GetTrafoCombination();
        VectorGroup = GetVectorGroups();
    }

    public TransformerModel Transformer { get; }

    public TapController HSideTapController { get; }

    public TapController XSideTapController { get; }

    public TrafoCombinations TrafoCombination { get; private set; }

    public VectorGroups VectorGroup { get; private set; }

    public int HSideWindingIndex { get; }

    public int XSideWindingIndex { get; }

    public string[] AvailablePhases { get; }

    public int PhaseCount => Transformer.PhaseCount;

    public bool IsSinglePhase => PhaseCount == 1;

    public bool IsDelta13 => _isDelta13;

    public bool HasPhaseShift => XSideWinding.HasPhaseShifting;

    public double PhaseShift => XSideWinding.NormalizedPhaseShiftAngle;

    public TransformerWinding HSideWinding => HSideTapController.Winding;

    public TransformerWinding XSideWinding => XSideTapController.Winding;

    public int HSideTapCount => HSideTapController.TapsCount;

    public int XSideTapCount => XSideTapController.TapsCount;

    /// <summary>
    /// Built once on first read and reused afterwards; it depends on Initialize having already set
    /// TrafoCombination and VectorGroup.
    /// </summary>
    public TrafoCombinationsKZ TrTrafoCombinationKz => _trafoCombinationsKZ ?? (_trafoCombinationsKZ = GetTrafoCombinationsKz());

    public List<ePPPN> ConnectionAlternatives => _connectionAlternatives ?? (_connectionAlternatives = TrafoCombination.GetAllPPxx());

    /// <summary>
    /// Unlike TrTrafoCombinationKz, this builds a new object on every call for the given connection
    /// and caches nothing.
    /// </summary>
    public TrafoCombinationsKZ GetWrTrafoCombinationsKz(ePPPN connection)
    {
        return new TrafoCombinationsKZ(TrafoCombination, VectorGroup, connection, _isDelta13);
    }

    /// <summary>
    /// Throws when the standard has no entry for the two winding codes and names both codes in the
    /// message, so Initialize stops here instead of storing null.
    /// </summary>
    protected virtual TrafoCombinations GetTrafoCombination()
    {
        var trafoCombination = Transformer.GetTrafoCombination(HSideWindingIndex, XSideWindingIndex);
        if (trafoCombination == null) throw new Exception($"No transformer combination exist for {HSideWinding.Winding}:{XSideWinding.Winding}.");

        return trafoCombination;
    }

    /// <summary>
    /// Throws when the X side's phase displacement has no matching vector group in the resolved
    /// combination.
    /// </summary>
    protected virtual VectorGroups GetVectorGroups()
    {
        var vectorGroup = Transformer.GetVectorGroup(TrafoCombination, XSideWinding.PhaseDisplacement);
        if (vectorGroup == null) throw new Exception($"Vector group '{XSideWinding.PhaseDisplacement}' is invalid for this winding combination.");

        return vectorGroup;
    }

    protected virtual TrafoCombinationsKZ GetTrafoCombinationsKz()
    {
        return new TrafoCombinationsKZ(TrafoCombination, VectorGroup, IsDelta13);
    }

    public TransformerTap GetHSideTap(int index)
    {
        return HSideWinding.GetTap(index);
    }

    public TransformerTap GetXSideTap(int index)
    {
        return XSideWinding.GetTap(index);
    }
}
