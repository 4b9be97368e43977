/*
 * Runs the app against a portal session supplied by the PortalSession base class. The base class
 * provides Client, SignInAsync, PostAsync, App and the Strings helper. Most tests first complete
 * the sign-in callback, then call the exporter and main endpoints and compare the JSON they return
 * with the portal's sample data. Extra constructor arguments such as --Data and --RateLimit start
 * a separate session configured differently. That session is initialized and disposed by hand in
 * try/finally. One test calls ExporterController.ApplyFilterConditions directly to show how
 * conditions become filter keys.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ZalsaDex.Controllers;
using ZalsaDex.Models;
using ZalsaDex.Models.Exporter;
using ZalsaDex.Services;

namespace ZalsaDex.Tests;

public class PortalTests : PortalSession
{
    [Fact]
    public async Task SignIn_ExchangesTheCodeAndTheAppReadsTheProfile()
    {
        // Before sign-in, check-auth answers 400, so the later 200 response shows that the
        // callback stored a usable token.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.GetAsync("api/main/check-auth")).StatusCode);

        var callback = await SignInAsync();

        Assert.Equal(HttpStatusCode.Redirect, callback.StatusCode);
        Assert.Contains(">Авторизован<", await Client.GetStringAsync("/"));
        Assert.True(AppModel.State.AuthResult.Success);
        // The stored AuthState is empty after a successful callback.
        Assert.Equal("", AppModel.State.AuthState);
        var profile = await Client.GetFromJsonAsync<JsonElement>("api/main/check-auth");
        Assert.Equal("Анна", profile.GetProperty("NAME").GetString());
    }

    [Fact]
    public async Task SignIn_WithAnotherStateIsRefusedOnThePage()
    {
        // The replacement puts an "x" in front of the state value, so it no longer matches the
        // stored AuthState. The refusal then shows on the page rather than as a failed request,
        // and no token is kept.
        await SignInAsync(callback => callback.Replace("state=", "state=x"));

        var page = await Client.GetStringAsync("/");
        Assert.Contains(">Не авторизован<", page);
        Assert.Contains("Сессия авторизации устарела", page);
        Assert.Null(AppModel.State.AuthResult.AccessToken);
    }

    [Fact]
    public async Task DealFields_ListsFileFieldsAndKeepsTheSelection()
    {
        await SignInAsync();

        var fields = await Client.GetFromJsonAsync<JsonElement>("api/exporter/get-deal-fields");
        // Only file fields are listed here. Assert.Equal also checks their order.
        Assert.Equal(["UF_CRM_CONTRACT", "UF_CRM_SCANS"], Strings(fields.GetProperty("fields"), "name"));
        Assert.Equal("Договор", fields.GetProperty("fields")[0].GetProperty("formLabel").GetString());

        var empty = await Client.PostAsJsonAsync("api/exporter/select-deal-fields", new { fieldNames = Array.Empty<string>() });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        // The lowercase name still selects the field, and the stored selection keeps the portal's
        // uppercase name.
        var selected = await Client.PostAsJsonAsync("api/exporter/select-deal-fields", new { fieldNames = new[] { "uf_crm_scans" } });
        Assert.Equal(HttpStatusCode.OK, selected.StatusCode);
        Assert.Equal(["UF_CRM_SCANS"], AppModel.State.DealFields.DealFields.Where(f => f.IsSelected).Select(f => f.Name));
    }

    [Fact]
    public async Task FilterFields_ComeFromEachKindOfSourceWithoutFileFields()
    {
        await SignInAsync();

        // entityType chooses the source: deal, task, or dynamic_ followed by a number. The value
        // "dynamic_x" has no number and is refused with 400.
        var deal = (await Client.GetFromJsonAsync<JsonElement>("api/exporter/get-filter-fields?entityType=deal")).GetProperty("fields");
        var task = (await Client.GetFromJsonAsync<JsonElement>("api/exporter/get-filter-fields?entityType=task")).GetProperty("fields");
        var dynamic = (await Client.GetFromJsonAsync<JsonElement>("api/exporter/get-filter-fields?entityType=dynamic_128")).GetProperty("fields");
        var unknown = await Client.GetAsync("api/exporter/get-filter-fields?entityType=dynamic_x");

        // File fields appear in the deal fields list but are left out of the filter fields.
        Assert.DoesNotContain("UF_CRM_CONTRACT", Strings(deal, "name"));
        Assert.Equal(["1", "2"], Strings(deal.EnumerateArray().Single(f => f.GetProperty("name").GetString() == "UF_CRM_KIND").GetProperty("items"), "id"));
        Assert.Equal("Завершена", task.EnumerateArray().Single(f => f.GetProperty("name").GetString() == "STATUS").GetProperty("items")[2].GetProperty("value").GetString());
        // Dynamic sources report camelCase field names, returned in this exact order.
        Assert.Equal(["id", "title", "createdTime", "stageId"], Strings(dynamic, "name"));
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
    }

    [Fact]
    public async Task Deals_AreFilteredAndNamedFromThePortal()
    {
        await SignInAsync();

        // The title, the date range and the conditions all apply together. The condition whose key
        // contains a space does not make the request fail.
        var result = await PostAsync("api/exporter/get-deals", new
        {
            titleContains = "Поставка",
            createdAfter = "2024-03-05",
            createdBefore = "2024-06-01",
            conditions = new[] { new { field = "OPPORTUNITY", @operator = ">=", value = "100000" }, new { field = "BAD KEY", @operator = "=", value = "1" } }
        });

        var deal = Assert.Single(result.GetProperty("deals").EnumerateArray());
        Assert.Equal("Поставка оборудования", deal.GetProperty("title").GetString());
        Assert.Equal("Новая", deal.GetProperty("stageTitle").GetString());
        // The stage title and the responsible person's name are looked up on the portal instead of
        // returning raw IDs.
        Assert.Equal("Анна Смирнова", deal.GetProperty("assignedByName").GetString());
        Assert.Equal(150000m, deal.GetProperty("opportunity").GetDecimal());
    }

    [Fact]
    public async Task Deals_PastOnePageAreReadThroughBatchPages()
    {
        var data = JsonNode.Parse(File.ReadAllText("sample-data.json"))!;
        // The sample deals are replaced with 130 generated ones, IDs 1 to 130, all assigned to
        // user 2, and written to a file that the new session is given through --Data.
        data["deal"] = new JsonArray(Enumerable.Range(1, 130).Select(i => (JsonNode)new JsonObject
        {
            ["ID"] = i.ToString(), ["TITLE"] = $"Сделка {i}", ["STAGE_ID"] = "NEW", ["DATE_CREATE"] = "2024-03-05T10:00:00+03:00", ["ASSIGNED_BY_ID"] = "2"
        }).ToArray());
        var dataFile = Path.Combine(App.DataDir, "many-deals.json");
        File.WriteAllText(dataFile, data.ToJsonString());
        var session = new PortalSession("--Data", dataFile);
        await session.InitializeAsync();
        try
        {
            await session.SignInAsync();

            var deals = (await session.PostAsync("api/exporter/get-deals", new { })).GetProperty("deals");

            // 130 deals are more than one page. Getting IDs 1 to 130 in order shows that every
            // batch page was read and joined with no gaps or repeats.
            Assert.Equal(Enumerable.Range(1, 130).Select(i => i.ToString()), Strings(deals, "id"));
            // The name is resolved for every deal, including those after the first page.
            Assert.All(deals.EnumerateArray(), d => Assert.Equal("Борис Орлов", d.GetProperty("assignedByName").GetString()));
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    [Fact]
    public async Task Entities_OfEverySourceAreListedWithTitleAndDateFilters()
    {
        await SignInAsync();
        // This local helper posts a filter to get-entities and returns only the titles.
        async Task<string[]> Titles(object filter) => Strings((await PostAsync("api/exporter/get-entities", filter)).GetProperty("items"), "title");

        Assert.Equal(["Поставка оборудования", "Монтаж", "Сервисный договор", "Поставка расходников"], await Titles(new { source = "deal" }));
        Assert.Equal(["Входящий звонок"], await Titles(new { source = "lead", createdAfter = "2024-03-01" }));
        // A lowercase fragment matches a title that starts with a capital letter, so the title
        // match ignores case.
        Assert.Equal(["Мария"], await Titles(new { source = "contact", titleContains = "мар" }));
        Assert.Equal(["ООО Ромашка", "АО Вектор"], await Titles(new { source = "company" }));
        Assert.Equal(["Согласовать смету"], await Titles(new { source = "task", titleContains = "смет", createdBefore = "2024-04-30" }));
        // The status field joins the stage and state as "DT128_1:SUCCESS", and the last source
        // requested is remembered in AppModel.State.EntityType.
        var items = (await PostAsync("api/exporter/get-entities", new { source = "dynamic_128", createdAfter = "2024-05-01" })).GetProperty("items");
        Assert.Equal("2", items[0].GetProperty("id").GetString());
        Assert.Equal("DT128_1:SUCCESS", items[0].GetProperty("status").GetString());
        Assert.Equal("dynamic_128", AppModel.State.EntityType);
        // With a null body, the test expects items 1 and 2 without filtering. These are the items
        // of the source remembered from the previous call.
        var noFilter = await Client.PostAsync("api/exporter/get-entities", JsonContent.Create<object?>(null));
        Assert.Equal(["1", "2"], Strings((await noFilter.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("items"), "id"));
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PostAsJsonAsync("api/exporter/get-entities", new { source = "order" })).StatusCode);
    }

    [Fact]
    public async Task Token_NearItsExpiryIsRefreshedBeforeACall()
    {
        await SignInAsync();
        var before = AppModel.State.AuthResult;
        // The token is set to expire in two minutes. check-auth must then refresh it first, giving
        // a new token that lasts more than 30 minutes.
        before.Expires = DateTimeOffset.UtcNow.AddMinutes(2).ToUnixTimeSeconds();

        Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync("api/main/check-auth")).StatusCode);

        Assert.NotEqual(before.AccessToken, AppModel.State.AuthResult.AccessToken);
        Assert.True(AppModel.State.AuthResult.Expires > DateTimeOffset.UtcNow.AddMinutes(30).ToUnixTimeSeconds());
    }

    [Fact]
    public async Task Token_WhoseRefreshIsRefusedEndsTheSignIn()
    {
        await SignInAsync();
        // The token is already expired and its refresh token is unknown to the portal. The refused
        // refresh turns into a 400 with a message and ends the sign-in.
        AppModel.State.AuthResult.Expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        AppModel.State.AuthResult.RefreshToken = "unknown";

        var response = await Client.GetAsync("api/main/check-auth");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Не удалось обновить токен", await response.Content.ReadAsStringAsync());
        Assert.False(AppModel.State.IsAuthorized);
    }

    [Fact]
    public async Task Logout_EndsAccessToThePortal()
    {
        await SignInAsync();

        await Client.PostAsync("api/main/logout", null);

        Assert.Equal(HttpStatusCode.BadRequest, (await Client.GetAsync("api/main/check-auth")).StatusCode);
        Assert.Contains(">Не авторизован<", await Client.GetStringAsync("/"));
    }

    [Fact]
    public async Task RateLimitedCalls_AreRepeatedAfterThePause()
    {
        var session = new PortalSession("--RateLimit", "1");
        await session.InitializeAsync();
        try
        {
            await session.SignInAsync();
            var pauses = new List<TimeSpan>();
            // DelayAsync is replaced so that every pause is recorded while the real wait still
            // happens.
            session.App.Services.GetRequiredService<PortalClient>().DelayAsync = pause => { pauses.Add(pause); return Task.Delay(pause); };

            var first = await session.Client.GetAsync("api/exporter/get-deal-fields");
            var second = await session.Client.GetAsync("api/main/check-auth");

            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
            Assert.Equal(HttpStatusCode.OK, second.StatusCode);
            // Both calls succeed, and a recorded one-second pause shows that the rate-limited call
            // was retried after waiting.
            Assert.Contains(TimeSpan.FromSeconds(1), pauses);
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    [Fact]
    public void FilterConditions_BecomeOperatorPrefixedKeysAndBadOnesAreDropped()
    {
        var filter = new Dictionary<string, object?> { ["%TITLE"] = "a" };

        // Traced results: OPPORTUNITY with ">=" and " 10 " becomes ">=OPPORTUNITY" = "10", with
        // the value trimmed. STAGE_ID has no operator and keeps its plain key. "%TITLE" with "=",
        // TITLE with "LIKE", and COMMENTS with a blank value are all dropped. The existing
        // "%TITLE" = "a" is left untouched.
        ExporterController.ApplyFilterConditions(filter,
        [
            new FilterConditionModel { Field = "OPPORTUNITY", Operator = ">=", Value = " 10 " },
            new FilterConditionModel { Field = "STAGE_ID", Value = "WON" },
            new FilterConditionModel { Field = "%TITLE", Operator = "=", Value = "b" },
            new FilterConditionModel { Field = "TITLE", Operator = "LIKE", Value = "c" },
            new FilterConditionModel { Field = "COMMENTS", Operator = "!", Value = " " },
        ]);

        Assert.Equal(new Dictionary<string, object?> { ["%TITLE"] = "a", [">=OPPORTUNITY"] = "10", ["STAGE_ID"] = "WON" }, filter);
    }
}
