/*
 * Stored power transformer model: a transformer model whose kind is set to power transformer, with
 * its own document version and copy.
 */
using Peldetix.TestObject.DbModels;

namespace Peldetix.TestObject.PowerTransformer.DbModels;

public class PowerTransformerModel : TransformerModel
{
    /// <summary>
    /// The version returned by GetActualDocumentVersion for this model type; the transformer
    /// layout is the one of the auto transformer model.
    /// </summary>
    public const int ActualDocumentVersion = 3;

    public PowerTransformerModel()
    {
        Kind = TestObjectKind.PowerTransformer;
    }

    public PowerTransformerModel(PowerTransformerModel other) : base(other)
    {
    }

    public override TestObjectModel CreateCopy()
    {
        return new PowerTransformerModel(this);
    }

    public override int GetActualDocumentVersion()
    {
        return ActualDocumentVersion;
    }
}
