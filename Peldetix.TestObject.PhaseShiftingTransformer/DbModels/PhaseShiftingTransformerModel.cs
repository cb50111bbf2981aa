/*
 * Stored phase-shifting transformer model: a transformer model whose kind is set to phase-shifting transformer, with
 * its own document version and copy.
 */
using Peldetix.TestObject.DbModels;

namespace Peldetix.TestObject.PhaseShiftingTransformer.DbModels;

public class PhaseShiftingTransformerModel : TransformerModel
{
    /// <summary>
    /// The version returned by GetActualDocumentVersion for this model type; the transformer
    /// layout is the one of the auto transformer model.
    /// </summary>
    public const int ActualDocumentVersion = 3;

    public PhaseShiftingTransformerModel()
    {
        Kind = TestObjectKind.PhaseShiftingTransformer;
    }

    public PhaseShiftingTransformerModel(PhaseShiftingTransformerModel other) : base(other)
    {
    }

    public override TestObjectModel CreateCopy()
    {
        return new PhaseShiftingTransformerModel(this);
    }

    public override int GetActualDocumentVersion()
    {
        return ActualDocumentVersion;
    }
}
