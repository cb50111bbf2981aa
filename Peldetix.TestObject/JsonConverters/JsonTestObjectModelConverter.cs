/*
 * Picks the concrete type used to read and write a test object from its Kind, looking it up in a
 * static dictionary that starts empty and must be filled from outside. It also supplies a
 * converter for UnknownTestObjectModel as the unknown-kind case.
 */
using Peldetix.Common.Json;
using Peldetix.TestObject.DbModels;

namespace Peldetix.TestObject.JsonConverters;

public class JsonTestObjectModelConverter : JsonKindTypeConverter<TestObjectKind, TestObjectModel>
{
    public static Dictionary<TestObjectKind, TypeConverter<TestObjectModel>> DerivedTestObjectDictionary { get; set; } = [];

    protected override Dictionary<TestObjectKind, TypeConverter<TestObjectModel>> TypeConverterDictionary => DerivedTestObjectDictionary;
    protected override TestObjectKind GetKind(TestObjectModel value) => value.Kind;
    protected override TypeConverter<TestObjectModel> UnknownTypeConverter { get; }
        = new TypeConverter<TestObjectModel>(typeof(UnknownTestObjectModel));
}
