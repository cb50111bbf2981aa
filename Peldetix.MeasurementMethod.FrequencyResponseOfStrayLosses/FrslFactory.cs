/*
 * Registers the FRSL test with the host: kind, short name, method type, the four JSON type
 * converters, result providers and new licence-checked method models.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses;

/// <summary>
/// Describes the FRSL test to the host through IMeasurementMethodFactory. The private constructor
/// means that Instance is the only object of this class.
/// </summary>
public class FrslFactory : IMeasurementMethodFactory
{
   /// <summary>
   /// With its default mode, Lazy builds the factory once and thread-safely, on the first read of
   /// Instance, so the CheckFactory call in the constructor also runs only at that moment.
   /// </summary>
   private static readonly Lazy<FrslFactory> lazy = new(() => new FrslFactory());
   public static FrslFactory Instance => lazy.Value;

   public MeasurementKind Kind { get; } = FrslHelpers.FrslKind;
   public string ShortName { get; } = FrslHelpers.Shortname;
   public Type MeasurementMethodType { get; } = typeof(FrslMethod);
   /// <summary>
   /// Each converter pairs a base type with the FRSL type that stands for it: table data, settings
   /// updates, the stored method model and the stored result model.
   /// </summary>
   public TypeConverter<TableData> TableDataTypeConverter { get; } = new(typeof(FrslTableDataDto));
   public TypeConverter<MeasurementSettingsUpdate> SettingsUpdateTypeConverter { get; } = new(typeof(FrslSettingsUpdateDto));
   public TypeConverter<Peldetix.Measurement.DbModels.MeasurementMethodBase> DbMethodModelTypeConverter { get; } = new(typeof(FrslMethodModel));
   public TypeConverter<MeasurementResultBase> DbResultModelTypeConverter { get; } = new(typeof(FrslResultsModel));

   /// <summary>
   /// Property initializers run before the constructor body, so CheckFactory sees every property
   /// already set.
   /// </summary>
   private FrslFactory()
   {
      ((IMeasurementMethodFactory)this).CheckFactory();
   }

   public IResultProvider CreateResultProviderType(ILogger logger) => new FrslResultProvider(logger);

   public Peldetix.Measurement.DbModels.MeasurementMethodBase CreateNewMethod(TestObjectMethodInfo testObjectMethodInfo, ICollection<LicenseOption> validOptions)
   {
      // A model is made only for a transformer test object when the FRSL licence option is among
      // the valid options; in every other case the caller receives null.
      if (testObjectMethodInfo is TransformerMethodInfo transformerMethodInfo && FrslHelpers.CheckLicense(validOptions))
      {
         var model = new FrslMethodModel();
         // The count is phases times the test frequencies of the new model's settings; for
         // example, 3 phases and 4 frequencies give 12 tests.
         model.TestCount = FrslHelpers.CalculateTestCount(transformerMethodInfo, model.Settings);
         return model;
      }

      return null!;
   }

   public List<Type> GetOpenApiKnownTypes()
   {
      // Every public, non-abstract type of this assembly whose namespace ends in .Dtos is
      // collected. The stored method model sits in the DbModels namespace, which the filter does
      // not match, so it is added by hand.
      var knownTypes = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsVisible && !t.IsAbstract && t.Namespace != null && t.Namespace.EndsWith(".Dtos")).ToList();
      knownTypes.Add(typeof(FrslMethodModel));
      return knownTypes;
   }
}
