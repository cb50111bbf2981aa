/*
 * Abstract base document for every kind of test object, holding identity and descriptive fields.
 * The JSON converter picks the concrete subclass from Kind, and the property orders write Kind
 * before Name and Name before Configuration. Subclasses must supply CreateCopy and may override
 * WindingCount and GetNewConfigurationName.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Peldetix.Service.Models;
using Peldetix.TestObject.JsonConverters;

namespace Peldetix.TestObject.DbModels;

[JsonConverter(typeof(JsonTestObjectModelConverter))]
public abstract class TestObjectModel : DocumentBase
{
    protected TestObjectModel()
    {
    }

    protected TestObjectModel(TestObjectModel other) : base(other)
    {
        CopyTestObjectBaseFields(other, this);
    }

    [Required]
    [JsonPropertyOrder(-51)]
    public string Name { get; set; } = string.Empty;

    [Required(AllowEmptyStrings = true)]
    [JsonPropertyOrder(-50)]
    public string Configuration { get; set; } = string.Empty;

    [Required]
    [JsonPropertyOrder(-90)]
    public TestObjectKind Kind { get; set; }

    public string? Manufacturer { get; set; }

    public string? Model { get; set; }

    public string? YearBuilt { get; set; }

    public string? SerialNumber { get; set; }

    public string? Location { get; set; }

    public string? Remarks { get; set; }

    [Required]
    public string[] InspectionIds { get; set; } = [];

    // --- Methods

    public virtual int WindingCount()
    {
        return 1;
    }

    public abstract TestObjectModel CreateCopy();

    /// <summary>
    /// Keeps a non-empty configuration; a null or empty one becomes "-".
    /// </summary>
    public virtual string GetNewConfigurationName()
    {
        if (!string.IsNullOrEmpty(Configuration)) return Configuration;

        return "-";
    }

    /// <summary>
    /// Copies every base field, Kind included. The inspection id array is copied into a new array,
    /// so the two objects never share it.
    /// </summary>
    public static void CopyTestObjectBaseFields(TestObjectModel from, TestObjectModel to)
    {
        to.Kind = from.Kind;
        to.Name = from.Name;
        to.Configuration = from.Configuration;
        to.Manufacturer = from.Manufacturer;
        to.Model = from.Model;
        to.YearBuilt = from.YearBuilt;
        to.SerialNumber = from.SerialNumber;
        to.Location = from.Location;
        to.Remarks = from.Remarks;
        to.InspectionIds = from.InspectionIds.ToArray();
    }
}
