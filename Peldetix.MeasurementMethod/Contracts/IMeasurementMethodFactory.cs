/*
 * Contract for a plugin that provides one measurement kind. It exposes a short name, a method
 * type, and per-kind JSON type converters for tables, settings updates and stored method and
 * result models. It also creates a result provider and builds new stored methods from a test
 * object's method info and the valid license options.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.Contracts;

public interface IMeasurementMethodFactory
{
    MeasurementKind Kind { get; }
    public void CheckFactory() => CheckFactory(this);

    string ShortName { get; }

    Type MeasurementMethodType { get; }
    TypeConverter<TableData> TableDataTypeConverter { get; }
    TypeConverter<MeasurementSettingsUpdate> SettingsUpdateTypeConverter { get; }
    TypeConverter<Peldetix.Measurement.DbModels.MeasurementMethodBase> DbMethodModelTypeConverter { get; }
    TypeConverter<MeasurementResultBase> DbResultModelTypeConverter { get; }
    IResultProvider CreateResultProviderType(ILogger logger);

    Peldetix.Measurement.DbModels.MeasurementMethodBase CreateNewMethod(TestObjectMethodInfo testObjectMethodInfo,
                                          ICollection<LicenseOption> validOptions);

    List<Type> GetOpenApiKnownTypes();

    protected static void CheckFactory(IMeasurementMethodFactory factory)
    {
    }
}
