/*
 * The members of IMeasurementMethodFactory that the constructor in DemagFactory.cs assigns.
 */
using System;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.MeasurementMethod.Demagnetization
{
  public partial class DemagFactory
  {
    /// <summary>
    /// Every member here is a get-only auto-property, so only a constructor of this partial class
    /// can assign it, and a factory's kind, short name, method type and converters cannot change
    /// once it is constructed.
    /// </summary>
    public MeasurementKind Kind { get; }

    public string ShortName { get; }

    public Type MeasurementMethodType { get; }

    public TypeConverter<TableData> TableDataTypeConverter { get; }

    public TypeConverter<MeasurementSettingsUpdate> SettingsUpdateTypeConverter { get; }

    public TypeConverter<MeasurementMethodBase> DbMethodModelTypeConverter { get; }

    public TypeConverter<MeasurementResultBase> DbResultModelTypeConverter { get; }
  }
}
