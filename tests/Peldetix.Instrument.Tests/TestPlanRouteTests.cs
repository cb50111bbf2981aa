/*
 * Checks that the test plans and templates the routes build hold only methods whose licence
 * options the instrument reports as valid. ValidOptionsAsync reads the licence list once per test,
 * before anything is built, and AssertLicensed compares each route's kinds against that set
 * through OptionOfKind. The default plan must be the licensed basic methods, while the all-methods
 * list must also hold WrInterval. The licence-code test reads the set twice to show that a refused
 * code leaves it unchanged.
 */
using System.Net;
using System.Text.Json;
using Peldetix.MeasurementMethod;
using Peldetix.WebUI.Server.Tests;
using Xunit;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// Test plans and templates as the routes make them: their methods are the ones the licence in
/// the instrument's EEPROM allows (a blank EEPROM refuses heat run, FRSL, short-circuit impedance
/// and dynamic resistance).
/// </summary>
[Collection("Instrument")]
public class TestPlanRouteTests(InstrumentServer server)
{
    /// <summary>
    /// Maps each method kind, as the routes name it, to the licence option it needs; both
    /// turns-ratio kinds need TurnsRatio and both winding resistance kinds need Firmware. A kind
    /// with no entry here makes AssertLicensed throw KeyNotFoundException rather than fail an
    /// assertion.
    /// </summary>
    private static readonly Dictionary<string, LicenseOption> OptionOfKind = new()
    {
        ["MB"] = LicenseOption.OLTC, ["TrRatio"] = LicenseOption.TurnsRatio, ["TrPhaseShift"] = LicenseOption.TurnsRatio,
        ["WindingResistance"] = LicenseOption.Firmware, ["WrInterval"] = LicenseOption.Firmware,
        ["Demagnetization"] = LicenseOption.WindingResistanceDemagnetization, ["FRSL"] = LicenseOption.FrequencyResponseOfStrayLosses,
        ["SciShortCircuitImpedance"] = LicenseOption.ShortCircuitImpedance, ["HeatRunTest"] = LicenseOption.AutomaticHeatRunTest,
        ["DynamicResistanceMeasurement"] = LicenseOption.DynamicResistanceMeasurement,
    };

    /// <summary>The method kinds of each test plan.</summary>
    private static string[][] Kinds(JsonElement testPlans) =>
        testPlans.EnumerateArray().Select(x => x.GetProperty("measurements").EnumerateArray().Select(m => m.Str("kind")).ToArray()).ToArray();

    /// <summary>The options the licences in the instrument's EEPROM make valid; some are refused.</summary>
    private async Task<HashSet<LicenseOption>> ValidOptionsAsync(HttpClient client)
    {
        // Each licence entry carries its option's name and an isValid flag.
        var licenses = await client.GetAsync("/api/v1/licenses").OkJsonAsync();
        // Requires at least one refused licence, so the checks that plans leave options out have
        // something to leave out.
        Assert.Contains(licenses.EnumerateArray(), x => !x.GetProperty("isValid").GetBoolean());
        // Enum.Parse throws on an option name the LicenseOption enum lacks.
        return licenses.EnumerateArray().Where(x => x.GetProperty("isValid").GetBoolean())
            .Select(x => Enum.Parse<LicenseOption>(x.GetProperty("option").GetString()!)).ToHashSet();
    }

    /// <summary>The basic methods of a winding pair, or all of them, that the licence allows.</summary>
    private static void AssertLicensed(string[] kinds, HashSet<LicenseOption> valid, bool all)
    {
        // Every kind in the plan must map to a valid option.
        Assert.All(kinds, x => Assert.Contains(OptionOfKind[x], valid));
        // The expected sequence is MB, WindingResistance and TrRatio with unlicensed ones dropped,
        // compared to the plan's first three kinds; with all three valid, the plan must start MB,
        // WindingResistance, TrRatio.
        Assert.Equal(new[] { "MB", "WindingResistance", "TrRatio" }.Where(x => valid.Contains(OptionOfKind[x])), kinds.Take(3));
        // WrInterval appears only in the all-methods list, not in the default plan.
        Assert.Equal(all, kinds.Contains("WrInterval"));
    }

    [Fact]
    public async Task DefaultPlansAndAllMethodsLeaveOutRefusedOptionsAndAddMethodSavesTheMethod()
    {
        var client = await server.LoginAsync();
        var valid = await ValidOptionsAsync(client);
        // The response is the stored test object; its id and raw JSON feed the later routes.
        var testObject = await client.PostOkAsync("/api/v1/test-objects", Client.Transformer);

        // Default plans are asked for with the created object's JSON, id included.
        var plans = await client.PostOkAsync("/api/v1/test-objects/default-testplans", testObject.GetRawText());
        var all = await client.GetAsync($"/api/v1/test-objects/{testObject.Id()}/all-methods").OkJsonAsync();
        // Assert.Single requires exactly one plan for this transformer, in both lists.
        AssertLicensed(Assert.Single(Kinds(plans)), valid, all: false);
        AssertLicensed(Assert.Single(Kinds(all)), valid, all: true);

        // With $$ raw strings, {{...}} is an interpolation hole and single braces stay literal
        // JSON, so the plans' raw text is spliced in as an array.
        var inspection = await client.PostOkAsync($"/api/v1/test-objects/{testObject.Id()}/add-inspection", $$"""{ "name": "Commissioning", "testPlans": {{plans.GetRawText()}} }""");
        // The WrInterval method is taken from the all-methods plan and added to plan 0 of the
        // inspection.
        var interval = all[0].GetProperty("measurements").EnumerateArray().Single(x => x.GetProperty("kind").GetString() == "WrInterval");
        await client.PostOkAsync("/api/v1/measurement/add-method",
            $$"""{ "inspection": {{inspection.GetRawText()}}, "testPlanIndex": 0, "measurementMethod": {{interval.GetRawText()}} }""");

        var saved = await client.GetAsync($"/api/v1/inspections/{inspection.Id()}").OkJsonAsync();
        // The saved plan is the default kinds with WrInterval appended at the end.
        Assert.Equal(Kinds(plans)[0].Append("WrInterval"), Kinds(saved.GetProperty("testPlans"))[0]);
    }

    [Fact]
    public async Task AMadeUpLicenceCodeIsRefused()
    {
        var client = await server.LoginAsync();
        var valid = await ValidOptionsAsync(client);

        var refused = await client.PostAsync("/api/v1/licenses", Client.Json("""{ "licenseCode": "123.456.7890" }"""));

        // The made-up code is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        // The valid set read after the refusal must equal the one read before it.
        Assert.True(valid.SetEquals(await ValidOptionsAsync(client)));
    }

    [Fact]
    public async Task ATemplateWithoutTestPlansGetsTheLicensedDefaultPlansAndAllMethods()
    {
        var client = await server.LoginAsync();
        var valid = await ValidOptionsAsync(client);

        // A template posted with an empty testPlans array comes back with the default plans filled
        // in.
        var template = await client.PostOkAsync("/api/v1/templates", $$"""{ "name": "Dyn5 routine", "testObject": {{Client.Transformer}}, "testPlans": [] }""");
        var all = await client.PostOkAsync("/api/v1/templates/all-methods", template.GetRawText());

        AssertLicensed(Assert.Single(Kinds(template.GetProperty("testPlans"))), valid, all: false);
        AssertLicensed(Assert.Single(Kinds(all)), valid, all: true);
        var read = await client.GetAsync($"/api/v1/templates/{template.Id()}").OkJsonAsync();
        // Reading the template back gives the same kinds, so the filled-in plans were stored and
        // not only returned.
        Assert.Equal(Kinds(template.GetProperty("testPlans")), Kinds(read.GetProperty("testPlans")));
    }
}
