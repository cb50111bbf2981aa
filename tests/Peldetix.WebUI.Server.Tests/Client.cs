using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Peldetix.WebUI.Server.Tests;

/// <summary>What a client sends and reads: JSON bodies, and the answer's JSON once it is OK.</summary>
internal static class Client
{
    /// <summary>A three-phase Dyn5 transformer as the client stores it, without an id.</summary>
    public const string Transformer = """
        { "kind": "PowerTransformer", "name": "T-Jobs", "configuration": "", "serialNumber": "SN-4711",
          "phaseCount": 3, "maxRatedPower": 630, "inspectionIds": [],
          "windings": [
            { "enabled": true, "windingType": "Delta", "taps": [ { "label": "1", "ratedVoltage": 10000 } ] },
            { "enabled": true, "windingType": "StarNull", "phaseDisplacement": 5, "taps": [ { "label": "1", "ratedVoltage": 400 } ] } ] }
        """;

    /// <summary>A test plan of the transformer's windings with one winding resistance measurement.</summary>
    public const string WrTestPlan = """
        { "hSideWindingIndex": 0, "xSideWindingIndex": 1, "measurements": [
          { "kind": "WindingResistance", "title": "WR", "version": 1, "testCount": 6, "testsCompleted": 0,
            "settings": { "hSideCurrent": 1, "xSideCurrent": 1, "stabilityCondition": "0.1%/5s", "maximumDeviation": 0.02 } } ] }
        """;

    public static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    public static async Task<JsonElement> OkJsonAsync(this Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{(int)response.StatusCode}: {body}");
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    public static Task<JsonElement> PostOkAsync(this HttpClient client, string url, string json) => client.PostAsync(url, Json(json)).OkJsonAsync();

    public static Task<JsonElement> PostOkAsync(this HttpClient client, string url, object body) => client.PostAsJsonAsync(url, body).OkJsonAsync();

    /// <summary>
    /// The document as the client sends it back after editing, its kind first: in the in-memory
    /// server the test object converter finds the kind only ahead of the other properties.
    /// </summary>
    public static StringContent Edited(this JsonElement document, Action<JsonObject> edit)
    {
        var node = JsonNode.Parse(document.GetRawText())!.AsObject();
        edit(node);
        var edited = new JsonObject { ["kind"] = node["kind"]?.DeepClone() };
        foreach (var (name, value) in node.Where(x => x.Key != "kind").ToList())
            edited[name] = value?.DeepClone();
        return Json(edited.ToJsonString());
    }

    public static string Id(this JsonElement document) => document.GetProperty("_id").GetString()!;

    public static string Str(this JsonElement element, string name) => element.GetProperty(name).GetString()!;
}
