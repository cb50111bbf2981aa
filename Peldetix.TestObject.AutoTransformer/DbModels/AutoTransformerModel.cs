/*
 * Stored auto transformer model: a transformer model whose kind is set to auto transformer, with
 * its own document version and copy.
 */
using Peldetix.TestObject.DbModels;

namespace Peldetix.TestObject.AutoTransformer.DbModels;

public class AutoTransformerModel : TransformerModel
{
    /// <summary>
    /// The version returned by GetActualDocumentVersion for this model type.
    /// </summary>
    public const int ActualDocumentVersion = 3;
    
    public AutoTransformerModel()
    {
        Kind = TestObjectKind.AutoTransformer;
    }

    public AutoTransformerModel(AutoTransformerModel other) : base(other)
    {
    }
    
    /// <summary>
    /// Copies through the copy constructor, which adds no fields of its own, so the base copy
    /// decides what is copied.
    /// </summary>
    public override TestObjectModel CreateCopy()
    {
        return new AutoTransformerModel(this);
    }

    public override int GetActualDocumentVersion()
    {
        return ActualDocumentVersion;
    }
}
