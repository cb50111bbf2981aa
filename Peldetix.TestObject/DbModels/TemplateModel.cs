/*
 * Stored template document that pairs a test object with test plans, a name and a favorite flag,
 * and reports document version 1.
 */
using System.ComponentModel.DataAnnotations;
using Peldetix.Measurement.DbModels;
using Peldetix.Service.Models;

namespace Peldetix.TestObject.DbModels;

public class TemplateModel : DocumentBase
{
    public const int ActualDocumentVersion = 1;

    public TemplateModel()
    {

    }

    /// <summary>
    /// Each test plan becomes a new TestPlan built from the original, and the test object comes
    /// from its own CreateCopy, so the two templates do not hold the same plan instances.
    /// </summary>
    public TemplateModel(TemplateModel other) : base(other)
    {
        Name = other.Name;
        TestObject = other.TestObject.CreateCopy();
        TestPlans = other.TestPlans.Select(x => new TestPlan(x)).ToArray();
        IsFavorite = other.IsFavorite;
    }

    [Required]
    public string Name { get; set; } = string.Empty;

    [Required]
    public TestObjectModel TestObject { get; set; }

    [Required]
    public TestPlan[] TestPlans { get; set; } = [];

    public bool IsFavorite { get; set; }

    // --- Methods

    public override int GetActualDocumentVersion()
    {
        return ActualDocumentVersion;
    }
}
