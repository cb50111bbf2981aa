/*
 * Copies a template through its copy constructor, resets the document base fields on the copy and
 * prefixes the name with "Copy of ".
 */
using Peldetix.Service.Models;
using Peldetix.TestObject.DbModels;

namespace Peldetix.TestObject;

public static class TemplateExtensions
{
    public static TemplateModel Clone(this TemplateModel templateModel)
    {
        var clone = new TemplateModel(templateModel);
        clone.ResetDocumentBaseFields();
        clone.Name = "Copy of " + templateModel.Name;

        return clone;
    }
}
