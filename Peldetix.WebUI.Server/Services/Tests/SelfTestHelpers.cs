/*
 * Links the self-test type enum to driver self-test instances and builds the grouped DTO lists
 * that describe the available tests. Each DTO is keyed by its enum member name. ExtractSelfTests
 * parses those names back into enum values, and CreateSelfTest turns each value into one instance
 * picked by runtime type from SelfTestTR or SelfTestWR. Renaming an enum member therefore changes
 * the strings that move between these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldetix.Device.Driver.DrabeDex;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services.Tests;

internal static class SelfTestHelpers
{
    /// <summary>
    /// The DTO key is type.ToString(), the same text Enum.TryParse accepts in ExtractSelfTests;
    /// every caller shown passes enabled as true.
    /// </summary>
    public static SelfTestDto CreateSelfTestDto(SelfTestType type, string name, bool enabled = false)
        => new (type.ToString(), name, enabled);

    public static SelfTestBase CreateSelfTest(SelfTestType type)
    {
        // Tt/Tr-prefixed types are looked up in SelfTestTR.GetAllTests, Wr-prefixed types in
        // SelfTestWR.GetAllTests.
        switch (type)
        {
            case SelfTestType.TtTestImp:
                // Single throws InvalidOperationException when the list holds no match or more
                // than one, so each matched class must appear exactly once in its list.
                return SelfTestTR.GetAllTests.Single(x => x is SelfTest_Imp);
            case SelfTestType.TrTestASwRon:
                return SelfTestTR.GetAllTests.Single(x => x is SelfTest_ASwitch_On);
            case SelfTestType.TrTestProtH:
                return SelfTestTR.GetAllTests.Single(x => x is SelfTest_Protect_H);
            case SelfTestType.TrTestProtX:
                return SelfTestTR.GetAllTests.Single(x => x is SelfTest_Protect_X);
            case SelfTestType.TrTestAc:
                return SelfTestTR.GetAllTests.Single(x => x is SelfTest_AC);
            case SelfTestType.TrTestAcNoise:
                return SelfTestTR.GetAllTests.Single(x => x is SelfTest_ACNoise);
            case SelfTestType.WrDiode:
                return SelfTestWR.GetAllTests.Single(x => x is SelfTest_Misc);
            case SelfTestType.WrTestRt:
                return SelfTestWR.GetAllTests.Single(x => x is SelfTest_Rel_Pwr);
            case SelfTestType.WrTestModeHL:
                return SelfTestWR.GetAllTests.Single(x => x is SelfTest_Rel_Mode_HL);
            case SelfTestType.WrCleanH:
                return SelfTestWR.GetAllTests.Single(x => x is SelfTest_Rel_H_Pwr_Clean);
            case SelfTestType.WrCleanX:
                return SelfTestWR.GetAllTests.Single(x => x is SelfTest_Rel_X_Pwr_Clean);
            case SelfTestType.WrCleanHL:
                return SelfTestWR.GetAllTests.Single(x => x is SelfTest_Rel_Mode_HL_Clean);
            case SelfTestType.WrCable:
                return SelfTestWR.GetAllTests.Single(x => x is SelfTest_Cable);
            case SelfTestType.WrCablePhM:
                // The property pattern also requires Adjust to be false, so entries of this class
                // with Adjust true are never selected.
                return SelfTestWR.GetAllTests.Single(x => x is SelfTest_PhotomosUofs { Adjust: false });
            case SelfTestType.WrUUChannels:
                return SelfTestWR.GetAllTests.Single(x => x is SelfTest_WRUUChannels);
            // UnknownSelfTest and any other value without a case, including undefined numeric
            // values, end here.
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, "Invalid self test type.");
        }
    }

    /// <summary>
    /// Returns new lists on each call. The DC group leaves out the relay-clean and photo-MOS tests,
    /// which are offered only through the two builders below.
    /// </summary>
    public static List<SelfTestGroupDto> GetSelfTestGroups()
    {
        var allTests = new List<SelfTestGroupDto>();

        allTests.Add(new SelfTestGroupDto("AC tests",
        [
            CreateSelfTestDto(SelfTestType.TtTestImp, "ASImp-ASw Imp", true),
            CreateSelfTestDto(SelfTestType.TrTestASwRon, "ASRon-ASw ROn", true),
            CreateSelfTestDto(SelfTestType.TrTestProtH, "ProtH-Protect Diode H", true),
            CreateSelfTestDto(SelfTestType.TrTestProtX, "ProtX-Protect Diode X", true),
            CreateSelfTestDto(SelfTestType.TrTestAc, "AC-TR AC", true),
            CreateSelfTestDto(SelfTestType.TrTestAcNoise, "TR AC Noise", true)
        ]));

        allTests.Add(new SelfTestGroupDto("DC tests",
        [
            CreateSelfTestDto(SelfTestType.WrDiode, "C-WR Misc", true),
            CreateSelfTestDto(SelfTestType.WrTestRt, "RPwr-Relais Pwr Test", true),
            CreateSelfTestDto(SelfTestType.WrTestModeHL, "RHLP-Relais HL Pwr Test", true),
            CreateSelfTestDto(SelfTestType.WrCable, "C-Cable Test", true),
            CreateSelfTestDto(SelfTestType.WrUUChannels, "UU/UI ch", true),
        ]));

        return allTests;
    }

    /// <summary>
    /// Holds the three relay-clean tests, each backed by a SelfTestWR entry in CreateSelfTest.
    /// </summary>
    public static List<SelfTestGroupDto> GetCleanRelaisGroups()
    {
        var allTests = new List<SelfTestGroupDto>();

        allTests.Add(new SelfTestGroupDto("Clean Relais",
        [
            CreateSelfTestDto(SelfTestType.WrCleanH, "RHC-Relay H Pwr Clean", true),
            CreateSelfTestDto(SelfTestType.WrCleanX, "RHX-Relay X Pwr Clean", true),
            CreateSelfTestDto(SelfTestType.WrCleanHL, "RHLC-Relay HL Pwr Clean", true)
        ]));

        return allTests;
    }

    /// <summary>
    /// Holds only the non-adjusting photo-MOS offset test.
    /// </summary>
    public static List<SelfTestGroupDto> GetPhotoMosGroups()
    {
        var allTests = new List<SelfTestGroupDto>();

        allTests.Add(new SelfTestGroupDto("Photo Mos",
        [
            CreateSelfTestDto(SelfTestType.WrCablePhM, "PhMUofs-PhM Uofs", true),
        ]));

        return allTests;
    }

    /// <summary>
    /// Keeps input order and duplicates and drops names that fail to parse. For example,
    /// ["TrTestAc", "bogus", "WrCable"] gives [TrTestAc, WrCable], and a literal "UnknownSelfTest"
    /// is also removed. Numeric strings parse even when they match no defined member, and
    /// CreateSelfTest then throws for them.
    /// </summary>
    public static List<SelfTestType> ExtractSelfTests(IEnumerable<string> testList)

         => testList
            .Select(x => Enum.TryParse(x, out SelfTestType selfTest) ? selfTest : SelfTestType.UnknownSelfTest)
            .Where(x => x != SelfTestType.UnknownSelfTest)
            .ToList();
}
