/*
 * Copies test objects and turns a test object plus one inspection into a new template. Clone
 * relies on the model's own CreateCopy, then blanks the instance-specific fields (serial number,
 * year built, location, remarks) and empties the inspection id list. CreateTemplate reuses Clone
 * and takes the test plans from a clone of the chosen inspection, so the source inspection is not
 * handed over.
 */
using Peldetix.Measurement;
using Peldetix.Measurement.DbModels;
using Peldetix.Service.Models;
using Peldetix.TestObject.DbModels;

namespace Peldetix.TestObject;

public static class TestObjectExtensions
{
    public static TestObjectModel Clone(this TestObjectModel testObject)
    {
        var clone = testObject.CreateCopy();
        clone.ResetDocumentBaseFields();
        clone.Name = "Copy of " + testObject.Name;
        clone.SerialNumber = null;
        clone.YearBuilt = null;
        clone.Location = null;
        clone.Remarks = null;
        clone.InspectionIds = [];

        return clone;
    }

    public static TemplateModel CreateTemplate(this TestObjectModel testObject, InspectionModel selectedInspection)
    {
        var clonedTestObject = Clone(testObject);
        var clonedInspection = selectedInspection.Clone();

        return new TemplateModel
               {
                   TestObject = clonedTestObject,
                   TestPlans = clonedInspection.TestPlans
               };
    }

    public static void UpdateConfigurationName(this TestObjectModel testObject)
    {
        testObject.Configuration = testObject.GetNewConfigurationName();
    }

    public static void SetCurrentVersion(this TestObjectModel testObject)
    {
        testObject.Version = testObject.GetActualDocumentVersion();
    }
}
