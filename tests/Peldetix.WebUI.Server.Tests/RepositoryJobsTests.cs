/*
 * Exercises the test-object and inspection routes against the factory's own CouchDB database. A
 * test object is created, read, updated, listed, filtered and deleted; an inspection is added and
 * updated; and an inspection is saved with its test plans cleared. A second object is made first,
 * so listing, filtering and deletion can show that they touch only the intended one. Ids are
 * checked by prefix, and each inspection id is nested under its object's id.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Peldetix.WebUI.Server.Tests;

/// <summary>
/// Test objects and their inspections as the client keeps them: the routes store them in the
/// server's CouchDB database and read them back.
/// </summary>
public sealed class RepositoryJobsTests : IDisposable
{
    private readonly ServerFactory _factory = new();

    public void Dispose() => _factory.Dispose();

    [Fact]
    public async Task TestObjectIsCreatedReadUpdatedListedFilteredAndDeletedWithItsInspections()
    {
        var client = await _factory.LoginAsync();
        // Same body as the main object with T-Jobs replaced by Other, so the two objects differ by
        // name.
        var other = await client.PostOkAsync("/api/v1/test-objects", Client.Transformer.Replace("T-Jobs", "Other"));
        var created = await client.PostOkAsync("/api/v1/test-objects", Client.Transformer);
        var id = created.Id();
        Assert.StartsWith("testobject_", id);
        Assert.Equal("D:yn5", created.Str("configuration"));
        var inspection = await client.PostOkAsync($"/api/v1/test-objects/{id}/add-inspection", """{ "name": "Commissioning", "testPlans": [] }""");

        var stored = await client.GetAsync($"/api/v1/test-objects/{id}").OkJsonAsync();
        // The PUT sends the object as it was read back, with its name changed and the inspection's
        // id put into inspectionIds.
        await client.PutAsync("/api/v1/test-objects", stored.Edited(x =>
        {
            x["name"] = "T-Jobs renamed";
            x["inspectionIds"] = new JsonArray(inspection.Id());
        })).OkJsonAsync();
        var read = await client.GetAsync($"/api/v1/test-objects/{id}").OkJsonAsync();
        Assert.Equal("T-Jobs renamed", read.Str("name"));
        Assert.Equal(inspection.Id(), read.GetProperty("inspectionIds")[0].GetString());

        var all = await client.GetAsync("/api/v1/test-objects/info").OkJsonAsync();
        // The expected order puts the later-created object first, ahead of Other.
        Assert.Equal(new[] { id, other.Id() }, all.GetProperty("items").EnumerateArray().Select(x => x.Id()));
        // The search term renamed matches only the edited object, and the sort and kind filter are
        // sent along, so the result must hold exactly that one id.
        var filtered = await client.PostOkAsync("/api/v1/test-objects/info-filtered",
            """{ "pageIndex": 0, "pageSize": 10, "filter": { "search": "renamed", "sort": "name:asc", "kinds": ["PowerTransformer"] } }""");
        Assert.Equal(new[] { id }, filtered.GetProperty("items").EnumerateArray().Select(x => x.Id()));

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/v1/test-objects/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/v1/test-objects/{id}")).StatusCode);
        // Deleting a test object also removes its inspection, while the unrelated object still
        // answers 200.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/v1/inspections/{inspection.Id()}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/api/v1/test-objects/{other.Id()}")).StatusCode);
    }

    [Fact]
    public async Task InspectionIsAddedAndUpdated()
    {
        var client = await _factory.LoginAsync();
        var testObject = await client.PostOkAsync("/api/v1/test-objects", Client.Transformer);

        var added = await client.PostOkAsync($"/api/v1/test-objects/{testObject.Id()}/add-inspection", $$"""{ "name": "Commissioning", "testPlans": [{{Client.WrTestPlan}}] }""");
        // An inspection id is the object's id followed by .inspection_ and a suffix, e.g.
        // testobject_x.inspection_y.
        Assert.StartsWith(testObject.Id() + ".inspection_", added.Id());
        await client.PutAsync("/api/v1/inspections", added.Edited(x => x["weather"] = "Sunny")).OkJsonAsync();

        var inspection = await client.GetAsync($"/api/v1/inspections/{added.Id()}").OkJsonAsync();
        Assert.Equal((added.Id(), "Commissioning", "Sunny"), (inspection.Id(), inspection.Str("name"), inspection.Str("weather")));
        // The recent-measurement route is expected to name the inspection that was just updated.
        var recent = await client.GetAsync("/api/v1/test-objects/recent-measurement").OkJsonAsync();
        Assert.Equal(added.Id(), recent.GetProperty("inspection").Id());
    }

    [Fact]
    public async Task RecentInspectionIsSavedWithoutItsTestPlans()
    {
        var client = await _factory.LoginAsync();
        var testObject = await client.PostOkAsync("/api/v1/test-objects", Client.Transformer);
        var added = await client.PostOkAsync($"/api/v1/test-objects/{testObject.Id()}/add-inspection", $$"""{ "name": "Commissioning", "testPlans": [{{Client.WrTestPlan}}] }""");

        // The update clears testPlans on an inspection created with one test plan. Reading it back
        // gives an empty array instead of the plan it was created with.
        await client.PutAsync("/api/v1/inspections", added.Edited(x => x["testPlans"] = new JsonArray())).OkJsonAsync();

        var inspection = await client.GetAsync($"/api/v1/inspections/{added.Id()}").OkJsonAsync();
        Assert.Equal(0, inspection.GetProperty("testPlans").GetArrayLength());
    }
}
