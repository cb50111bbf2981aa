/*
 * Registers the demagnetization test with the host. A single lazily created factory names the
 * method class and maps each host base type (table data, settings update, stored method and stored
 * result) to its demagnetization type. It then runs the interface's factory check. It also creates
 * result providers and new method models, and it lists the types exposed to the OpenAPI
 * description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Demagnetization.Dtos;
using Peldetix.MeasurementMethod.Demagnetization.DbModels;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.Demagnetization
{
  public partial class DemagFactory : IMeasurementMethodFactory
  {
    /// <summary>
    /// Lazy&lt;T&gt; is thread-safe by default, so the private constructor runs only once even when
    /// the first calls to Instance come at the same time.
    /// </summary>
    private static readonly Lazy<DemagFactory> lazy = new Lazy<DemagFactory>(() => new DemagFactory());

    /// <summary>
    /// The single instance of this class
    /// </summary>
    public static DemagFactory Instance => lazy.Value;

    /// <summary>
    /// Initializes the instance fields of this class.
    /// ShortName: a unique name for this
    /// MeasurementMethodType: the measurement method class type
    /// </summary>
    private DemagFactory()
    {
      Kind = MeasurementKind.Demagnetization;
      ShortName = "DM";
      MeasurementMethodType = typeof(DemagMethod);
      // Each converter binds a host base type to the concrete type used here. All four are set
      // before the factory check, which runs last in the constructor.
      TableDataTypeConverter = new TypeConverter<TableData>(typeof(DemagTableData));
      SettingsUpdateTypeConverter = new TypeConverter<MeasurementSettingsUpdate>(typeof(DemagSettingsUpdateDto));
      DbMethodModelTypeConverter = new TypeConverter<MeasurementMethodBase>(typeof(DemagMethodModel));
      DbResultModelTypeConverter = new TypeConverter<MeasurementResultBase>(typeof(DemagResultsModel));

      ((IMeasurementMethodFactory)this).CheckFactory();
    }

    /// <summary>
    /// Returns a new instance of a ResultProvider for this Measurement Method.
    /// </summary>
    public IResultProvider CreateResultProviderType(ILogger logger) => new DemagResultProvider(logger);

    public MeasurementMethodBase CreateNewMethod(TestObjectMethodInfo testObjectMethodInfo, ICollection<LicenseOption> validOptions)
    {
      // A model is returned only for a transformer test object that also passes the license check.
      // Any other object type, or a failed check, returns null.
      if (testObjectMethodInfo is TransformerMethodInfo transformerMethodInfo && DemagHelpers.CheckLicense(validOptions))
      {
        // The new model starts with the default settings, and its test count is computed from the
        // transformer info.
        return new DemagMethodModel { TestCount = DemagHelpers.CalculateTestCount(transformerMethodInfo) };
      }

      return null;
    }

    public List<Type> GetOpenApiKnownTypes()
    {
      // IsVisible drops internal types. Types with no namespace are skipped before EndsWith is
      // called.
      var knowTypes = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsVisible && !t.IsAbstract && t.Namespace != null && t.Namespace.EndsWith(".Dtos")).ToList();
      // The method model is in the DbModels namespace, so the filter above cannot pick it and it
      // is added directly.
      knowTypes.Add(typeof(DemagMethodModel));
      return knowTypes;
    }
  }
}
