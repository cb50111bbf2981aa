/*
 * Describes the built-in TR and WR device tests in two parallel helper classes. Each class offers
 * named groups of tests as SelfTestDto entries whose identifier is the enum member name. It also
 * parses such names back into enum values and maps a value to the device parameter object that
 * runs it. This name round trip is what lets AutoDetect.StartSelfTests recognize a plain string
 * list.
 */
using System.Linq;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.WebUI.Server.Services.Tests;

using Peldetix.WebUI.Server.WebAPI.Models;

internal static class BuiltInTrTestHelpers
{
    public static SelfTestDto CreateSelfTestDto(BuiltInTrTestType type, string name, bool enabled = false)
    {
        // The DTO identifier is the enum member name, so ExtractBuiltInTrTests can recover the
        // value with Enum.TryParse.
        return new SelfTestDto(type.ToString(), name, enabled);
    }

    public static List<SelfTestGroupDto> GetBuiltInTrTestGroups()
    {
        return
        [
            new("TR Tests", 
            [
                CreateSelfTestDto(BuiltInTrTestType.BuiltInTrCalibCheck, "TR Calib Check", enabled: true),
                CreateSelfTestDto(BuiltInTrTestType.BuiltInTrNullCheck, "TR Null Check", enabled: true),
            ])
        ];
    }

    /// <summary>
    /// The calibration entry is kept in its own group, separate from the check tests above.
    /// </summary>
    public static List<SelfTestGroupDto> GetBuiltInTrCalibGroups()
    {
        return
        [
            new("TR Calibration", 
            [
                CreateSelfTestDto(BuiltInTrTestType.BuiltInTrCalib, "TR Calib", true),
            ])
        ];
    }

    /// <summary>
    /// Names that fail to parse become UnknownBuiltInTest and are then filtered out. An empty or
    /// unrelated list therefore yields an empty list. Order and duplicates are kept, and the match
    /// is case-sensitive.
    /// </summary>
    public static List<BuiltInTrTestType> ExtractBuiltInTrTests(IEnumerable<string> testList)
    {
        return testList
            .Select(x => Enum.TryParse(x, out BuiltInTrTestType parsedTest) 
                       ? parsedTest
                       : BuiltInTrTestType.UnknownBuiltInTest)
            .Where(x => x != BuiltInTrTestType.UnknownBuiltInTest)
            .ToList();
    }

    /// <summary>
    /// Both check types use the same TRFrequency(55000) with automatic normal/inverse switching.
    /// Any other value, including UnknownBuiltInTest and BuiltInTrCalib, throws.
    /// </summary>
    public static TRTestParameter GetBuiltInTrTestParameter(BuiltInTrTestType type)
    {
        switch (type)
        {
            case BuiltInTrTestType.BuiltInTrCalibCheck:
                return new TRTestParameter(ParaTest.PT_CalCheckFast)
                {
                    Freq = new TRFrequency(55000),
                    NorInvAuto = true
                };
            
            case BuiltInTrTestType.BuiltInTrNullCheck:
                return new TRTestParameter(ParaTest.PT_NullCheck)
                {
                    Freq = new TRFrequency(55000),
                    NorInvAuto = true
                };
            
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, "Invalid built-in TR test type.");
        }
    }
}

internal static class BuiltInWrTestHelpers
{
    /// <summary>
    /// As on the TR side, the enum member name becomes the identifier that ExtractBuiltInWrTests
    /// parses back.
    /// </summary>
    public static SelfTestDto CreateSelfTestDto(BuiltInWrTestType type, string name, bool enabled = false)
    {
        return new SelfTestDto(type.ToString(), name, enabled);
    }

    public static List<SelfTestGroupDto> GetBuiltInWrTestGroups()
    {
        return
        [
            new("WR Tests", 
            [
                CreateSelfTestDto(BuiltInWrTestType.BuiltInWrCheckZero, "WR Check Zero", enabled: true),
                CreateSelfTestDto(BuiltInWrTestType.BuiltInWrCheckURef, "WR Check URef", enabled: true),
            ])
        ];
    }

    public static List<SelfTestGroupDto> GetBuiltInWrCalibGroups()
    {
        return
        [
            new("WR Calibration", 
            [
                CreateSelfTestDto(BuiltInWrTestType.BuiltInWrCalibZero, "WR Calib Zero", true),
                CreateSelfTestDto(BuiltInWrTestType.BuiltInWrCalibURef, "WR Calib Uref", true),
            ])
        ];
    }

    /// <summary>
    /// Works the same way as the TR extraction: unparsable names are dropped, and order and
    /// duplicates are kept.
    /// </summary>
    public static List<BuiltInWrTestType> ExtractBuiltInWrTests(IEnumerable<string> testList)
    {
        return testList
            .Select(x => Enum.TryParse(x, out BuiltInWrTestType parsedTest) 
                       ? parsedTest
                       : BuiltInWrTestType.UnknownBuiltInTest)
            .Where(x => x != BuiltInWrTestType.UnknownBuiltInTest)
            .ToList();
    }

    /// <summary>
    /// The two Check types run with the Forced condition and the two Calib types with Auto. Any
    /// other value throws.
    /// </summary>
    public static CalibWRParameter GetBuiltInWrTestParameter(BuiltInWrTestType type)
    {
        switch (type)
        {
            case BuiltInWrTestType.BuiltInWrCheckZero:
                return new CalibWRParameter(CalibWRParameter.eCalibType.CheckZero, CalibWRParameter.eCond.Forced);
            
            case BuiltInWrTestType.BuiltInWrCheckURef:
                return new CalibWRParameter(CalibWRParameter.eCalibType.CheckVref, CalibWRParameter.eCond.Forced);
            
            case BuiltInWrTestType.BuiltInWrCalibZero:
                return new CalibWRParameter(CalibWRParameter.eCalibType.CalZero, CalibWRParameter.eCond.Auto);
            
            case BuiltInWrTestType.BuiltInWrCalibURef:
                return new CalibWRParameter(CalibWRParameter.eCalibType.CalVref, CalibWRParameter.eCond.Auto);
            
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, "Invalid built-in WR test type.");
        }
    }
}
