using System.Net;
using System.Reflection;
using Autofac;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Search;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.Timelines;
using Xunit;

namespace ManicTimeServer.Tests;

public class SearchApiTests
{
    private const string V2 = "application/vnd.manictime.v2+json";
    private const string Search = "ui-api/personal/search/";
    private const string Types = "timelineType=ManicTime/Applications&from=2026-12-07";
    /// <summary>
    /// Types has no "to", so a page can supply its own; Query covers 2026-12-07 only.
    /// </summary>
    private const string Query = Types + "&to=2026-12-07";

    // The activities of the group App ("name start end", times of 2026-12-07 unless dated).
    private static string Activities(params string[] activities)
    {
        // A time without a 'T' is taken as 2026-12-07, and all times are at +01:00.
        static string Time(string a) => (a.Contains('T') ? a : "2026-12-07T" + a) + ":00+01:00";
        // The last two words are the times and everything before them is the name, so names may
        // contain spaces.
        var values = activities.Select(a => a.Split(' ')).Select((a, i) =>
            $"{{id: 'a{i}', groupId: 'g1', displayName: '{string.Join(' ', a[..^2])}', startTime: '{Time(a[^2])}', endTime: '{Time(a[^1])}'}}");
        return $"groups: [{{id: 'g1', displayName: 'App'}}], activities: [{string.Join(", ", values)}]";
    }

    private static async Task SendAsync(TestServer server, string token, string path, string json) =>
        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, path, bearer: token, accept: V2, json: TestServer.Parse(json))).StatusCode);

    private static async Task<string[]> FindAsync(TestServer server, string cookie, string query) =>
        (await server.GetAsync(Search + "get?waitForReport=true&" + query, cookie))["activities"]!.Select(a => (string)a["name"]).ToArray();

    private static async Task<string[]> TagsAsync(TestServer server, string token, string day = "2026-12-07")
    {
        var v3 = "application/vnd.manictime.v3+json";
        var timelines = JObject.Parse(await (await server.SendAsync(HttpMethod.Get, "api/timelines", bearer: token, accept: v3)).Content.ReadAsStringAsync());
        var key = timelines["timelines"]!.Single(a => (string)a["schema"]!["name"] == "ManicTime/Tags")["timelineKey"];
        // Reads the tag activities from the given day up to 2026-12-09 through the version 3 API.
        var response = await server.SendAsync(HttpMethod.Get, $"api/timelines/{key}/activities?fromTime={day}T00:00:00%2B01:00&toTime=2026-12-09T00:00:00%2B01:00",
            bearer: token, accept: v3, environmentId: "dev1");
        var entities = TestServer.Parse(await response.Content.ReadAsStringAsync())["entities"]!.Where(a => (string)a["entityType"] == "activity");
        // [5..16] keeps "MM-ddTHH:mm": "2026-12-07T09:00:00+01:00" becomes "12-07T09:00". Sorting
        // keeps the result from depending on server order.
        return entities.Select(a => a["values"]!).Select(a => $"{a["displayName"]} {((string)a["startTime"])![5..16]}-{((string)a["endTime"])![5..16]}").Order().ToArray();
    }

    // Types and devices, search by text and by page, tag all, export, delete all (kept over a restart).
    [Fact]
    public async Task FoundActivitiesAreTaggedExportedAndDeleted()
    {
        using var server = new TestServer();
        var (cookie, _) = await server.StartAsync(bob: false);
        var token = await server.TokenAsync("admin", "Secret-pass1");
        await server.UploadAsync("admin", "Secret-pass1", "k1", "ManicTime/Applications", Activities("Report - Word 09:00 10:00", "Inbox - Outlook 10:00 10:30"), "Laptop");

        var init = await server.GetAsync(Search + "timelineTypesAndDevices", cookie);
        Assert.Equal(("ManicTime/Applications", "Laptop"), ((string)init["timelineTypes"]![0], (string)init["devices"]!.Single()["name"]));
        // The filter ignores case: WORD finds "Report - Word".
        Assert.Equal(new[] { "Report - Word" }, await FindAsync(server, cookie, Query + "&filter=WORD"));
        // With maxCount=1 the first page holds Outlook, which ends later (10:30). The next query
        // goes on with toTime and maxEndTime.
        var page = await server.GetAsync(Search + "get?waitForReport=true&maxCount=1&" + Query, cookie);
        Assert.Equal("Inbox - Outlook", (string)page["activities"]!.Single()["name"]);
        var next = page["nextSearchQuery"]!;
        Assert.Equal(new[] { "Report - Word" }, await FindAsync(server, cookie, $"{Types}&to={next["toTime"]}&maxEndTime={next["maxEndTime"]}&maxCount=1"));

        var tagged = await server.SendAsync(HttpMethod.Post, $"{Search}tagAllAs?{Query}&filter=word&tagCombination=Client%20A,%20Report&isBillable=true&tagMode=Add", cookie);
        Assert.Equal(HttpStatusCode.OK, tagged.StatusCode);
        // isBillable=true adds the :billable label after the tags.
        Assert.Equal(new[] { "Client A, Report, :billable 12-07T09:00-12-07T10:00" }, await TagsAsync(server, token));

        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        // The CSV also comes back in the response body, led by a byte order mark that is trimmed
        // here.
        var export = await server.SendAsync(HttpMethod.Post, $"{Search}export?{Query}&fileName={file}&exportType=Csv", cookie);
        Assert.Equal(new[] { "Name,Start,End,Duration,Device", "Inbox - Outlook,12/7/2026 10:00:00 AM,12/7/2026 10:30:00 AM,0:30:00,Laptop",
            "Report - Word,12/7/2026 9:00:00 AM,12/7/2026 10:00:00 AM,1:00:00,Laptop" }, (await export.Content.ReadAsStringAsync()).TrimStart('\uFEFF').TrimEnd().Split(Environment.NewLine));
        File.Delete(file);
        // A name in another folder is written to the temporary folder under its last part; an empty device is every device.
        var outside = Path.Combine(AppContext.BaseDirectory, Guid.NewGuid() + ".csv");
        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, $"{Search}export?{Query}&fileName={outside}&exportType=Csv", cookie)).StatusCode);
        Assert.False(File.Exists(outside));
        using (var scope = Startup.Container.BeginLifetimeScope())
        {
            // Called on the service directly, which writes to the given path. The empty device
            // matches the Laptop row.
            await scope.Resolve<SearchService>().ExportAsync(new SearchQuery(1, "", "ManicTime/Applications", new DateTime(2026, 12, 7), new DateTime(2026, 12, 8), null, "word"),
                ExportType.Csv, file, default);
        }
        Assert.Equal("Report - Word,12/7/2026 9:00:00 AM,12/7/2026 10:00:00 AM,1:00:00,Laptop", File.ReadAllLines(file)[1]);
        File.Delete(file);
        File.Delete(Path.Combine(Path.GetTempPath(), Path.GetFileName(outside)));

        // The restart shows that the delete was stored, not just hidden.
        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, $"{Search}deleteAll?{Query}&filter=outlook", cookie)).StatusCode);
        server.Stop();
        Assert.True(server.Run());
        Assert.Equal(new[] { "Report - Word" }, await FindAsync(server, cookie, Query));
    }

    // A page ends only where the end time changes (the ties stay on it) and the next query goes on from there, over two devices;
    // tag all splits an activity at the day's start (here 06:00) and, replacing, trims the tags there.
    [Fact]
    public async Task PagesEndBetweenEndTimesAndTagsSplitAtTheDayStart()
    {
        // The day starts at 06:00.
        using var server = new TestServer(("display.dayStartShift", 6));
        var (cookie, _) = await server.StartAsync(bob: false);
        var token = await server.TokenAsync("admin", "Secret-pass1");
        await server.UploadAsync("admin", "Secret-pass1", "k1", "ManicTime/Applications", Activities("A 10:00 11:00", "B 09:00 10:00", "D 2026-12-07T05:00 08:00"), "Laptop");
        await server.UploadAsync("admin", "Secret-pass1", "k2", "ManicTime/Applications", Activities("C 09:30 10:00", "E 2026-12-06T23:00 2026-12-07T01:00"), "Desktop");

        // Although maxCount=2, B and C both end at 10:00, so the page holds A, B and C. The next
        // page gives D (ends 08:00) and E (starts 12-06 but ends on 12-07).
        var page = await server.GetAsync(Search + "get?waitForReport=true&maxCount=2&" + Query, cookie);
        Assert.Equal(new[] { "A", "B", "C" }, page["activities"]!.Select(a => (string)a["name"]).Order());
        var next = page["nextSearchQuery"]!;
        Assert.Equal(new[] { "D", "E" }, await FindAsync(server, cookie, $"{Types}&to={next["toTime"]}&maxEndTime={next["maxEndTime"]}&maxCount=2"));

        await server.SendAsync(HttpMethod.Post, $"{Search}tagAllAs?{Query}&filter=D&tagCombination=Early&tagMode=Add", cookie);
        // D (05:00–08:00) is split at the 06:00 day start.
        Assert.Equal(new[] { "Early 12-07T05:00-12-07T06:00", "Early 12-07T06:00-12-07T08:00" }, await TagsAsync(server, token));
        await server.SendAsync(HttpMethod.Post, $"{Search}tagAllAs?{Query}&filter=B&tagCombination=Wide&tagMode=Add", cookie);
        // Replacing on C (09:30–10:00) cuts Wide (09:00–10:00) back to 09:00–09:30.
        await server.SendAsync(HttpMethod.Post, $"{Search}tagAllAs?{Query}&filter=C&tagCombination=Narrow&tagMode=Replace", cookie);
        Assert.Equal(new[] { "Early 12-07T05:00-12-07T06:00", "Early 12-07T06:00-12-07T08:00", "Narrow 12-07T09:30-12-07T10:00", "Wide 12-07T09:00-12-07T09:30" },
            await TagsAsync(server, token));
    }

    // An upload that lands between the search and the delete makes the timeline stale: the delete reads it again and goes on.
    [Fact]
    public async Task DeleteAllRetriesOnAStaleTimeline()
    {
        using var server = new TestServer();
        await server.StartAsync(bob: false);
        var token = await server.TokenAsync("admin", "Secret-pass1");
        await server.UploadAsync("admin", "Secret-pass1", "k1", "ManicTime/Applications", Activities("Report - Word 09:00 10:00", "Inbox - Outlook 10:00 10:30"), "Laptop");
        // Wraps the real timeline service so an upload lands between the search and the first
        // write of the delete.
        var proxy = DispatchProxy.Create<ITimelineService, UploadFirst>();
        ((UploadFirst)(object)proxy).Timelines = Startup.Container.Resolve<ITimelineService>();
        ((UploadFirst)(object)proxy).Upload = () => SendAsync(server, token, "api/timelines/k1/activityUpdates",
            "{timelineKey: 'k1', currentUpdateKey: 'u2', newUpdateKey: 'u3', activities: [{id: 'a9', groupId: 'g1', displayName: 'New - Word', " +
            "startTime: '2026-12-07T11:00:00+01:00', endTime: '2026-12-07T11:30:00+01:00'}]}");
        // The proxy is registered only in this child scope, so only the SearchService resolved
        // here uses it.
        using var scope = Startup.Container.BeginLifetimeScope(b => b.RegisterInstance(proxy));
        var search = scope.Resolve<SearchService>();
        var query = new SearchQuery(1, null, "ManicTime/Applications", new DateTime(2026, 12, 7), new DateTime(2026, 12, 8), null, null);
        Assert.Equal(2, (await search.SearchAsync(query, true, default)).Activities.Length);

        await search.DeleteAllAsync(query with { Filter = "Report" });
        var found = await search.SearchAsync(query, true, default);
        // The new activity is kept and the delete is still applied; New ends last (11:30), so it
        // comes first.
        Assert.Equal(new[] { "New - Word", "Inbox - Outlook" }, found.Activities.Select(a => a.Name));
    }

    // The timelines, but an upload lands before the first change is written.
    public class UploadFirst : DispatchProxy
    {
        public ITimelineService Timelines;
        public Func<Task> Upload;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            if (method.Name == nameof(ITimelineService.AddLegacyTimelineChangesAsync) && Upload != null)
            {
                // Upload is cleared before running, so a retried write does not upload again.
                var upload = Upload;
                Upload = null;
                // Blocks until the upload is done, so the timeline is already stale when the
                // change is written.
                Task.Run(upload).GetAwaiter().GetResult();
            }

            // Every call, including the one that triggered the upload, goes on to the real
            // service.
            return method.Invoke(Timelines, args);
        }
    }
}
