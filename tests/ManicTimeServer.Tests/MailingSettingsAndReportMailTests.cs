using System.Net;
using System.Text;
using Autofac;
using MimeKit;
using netDumbster.smtp;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Xunit;

namespace ManicTimeServer.Tests;

public class MailingSettingsAndReportMailTests
{
    // The posted settings are shown, also after a restart; an empty host name is refused and changes nothing; the test mail
    // arrives with its subject and the inline logo.
    [Fact]
    public async Task TheSettingsAreKeptAndTheTestMailArrives()
    {
        using var smtp = SimpleSmtpServer.Start(TestServer.FreePort());
        using var server = new TestServer();
        var (admin, _) = await server.StartAsync(bob: false);
        // Provider 0 is a custom server, which needs its own host and port.
        Assert.Equal(HttpStatusCode.OK, (await PostSettingsAsync(server, admin, $"predefinedSmtpProviderId=0&port={smtp.Configuration.Port}&hostName=127.0.0.1")).StatusCode);
        server.Stop();
        Assert.True(server.Run());
        admin = await server.CookieAsync("admin", "Secret-pass1");
        // The empty host is refused, and the settings read next still hold the earlier host and
        // port.
        Assert.NotEqual(HttpStatusCode.OK, (await PostSettingsAsync(server, admin, "predefinedSmtpProviderId=0&port=2525&hostName=")).StatusCode);
        var settings = await GetSettingsAsync(server, admin);
        // fromMail and fromMailAddress come from the fixed prefix PostSettingsAsync adds.
        Assert.Equal(("Reports", "mt@example.com", "127.0.0.1", smtp.Configuration.Port),
            ((string)settings["fromMail"], (string)settings["fromMailAddress"], (string)settings["hostName"], (int)settings["port"]));

        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, "ui-api/mailingSettings/sendTestMail?recipients=ann@example.com", admin)).StatusCode);
        var mail = Mails(smtp).Single();
        Assert.Equal(("ManicTime Server - Test e-mail", "ann@example.com", "mt@example.com"),
            (mail.Subject, mail.To.Mailboxes.Single().Address, mail.From.Mailboxes.Single().Address));
        Assert.Contains("cid:logo", mail.HtmlBody);
        // cid:logo in the HTML refers to the inline PNG whose Content-ID is logo.
        Assert.Equal("logo", mail.BodyParts.OfType<MimePart>().Single(a => a.ContentType.MimeType == "image/png").ContentId);
    }

    // The rules of the settings: a custom server needs a host and a port, SSL port 465, authentication a username (a refused post stores
    // nothing); a predefined provider brings its own host and port; removeEmailAccount deletes them.
    [Fact]
    public async Task InvalidSettingsAreRefusedAndAProviderSetsItsServer()
    {
        using var server = new TestServer();
        var (admin, _) = await server.StartAsync(bob: false);
        // Refused in turn: a missing port, an empty host, SSL on a port other than 465, and
        // authentication without a username.
        foreach (var refused in new[]
                 {
                     "predefinedSmtpProviderId=0&hostName=smtp.example", "predefinedSmtpProviderId=0&port=25&hostName=",
                     "predefinedSmtpProviderId=0&port=25&hostName=smtp.example&sslEnabled=true",
                     "predefinedSmtpProviderId=0&port=25&hostName=smtp.example&authEnabled=true&password=x&passwordChanged=true",
                 })
        {
            Assert.NotEqual(HttpStatusCode.OK, (await PostSettingsAsync(server, admin, refused)).StatusCode);
        }
        // None of the refused posts stored a host.
        Assert.Null((string)(await GetSettingsAsync(server, admin))["hostName"]);

        var providers = JArray.Parse(await (await server.SendAsync(HttpMethod.Get, "ui-api/mailingSettings/getPredefinedSmtpProviders", admin)).Content.ReadAsStringAsync());
        // Any provider except 0, the custom one.
        var provider = providers.First(a => (int)a["id"] != 0);
        Assert.Equal(HttpStatusCode.OK, (await PostSettingsAsync(server, admin,
            $"predefinedSmtpProviderId={provider["id"]}&port=1&hostName=other.example&username=me@example.com&password=Pw1&passwordChanged=true")).StatusCode);
        var settings = await GetSettingsAsync(server, admin);
        Assert.Equal(((string)provider["hostName"], (int)provider["port"], "me@example.com"), ((string)settings["hostName"], (int)settings["port"], (string)settings["username"]));

        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, "ui-api/mailingSettings/removeEmailAccount", admin)).StatusCode);
        Assert.Null(server.AppSettings.GetSnapshot().Get<string>("email.hostName"));
    }

    // With last week's activity, a run (as MailerService runs it) mails the weekly report of everyone and the team's, with [range]
    // and [team] in the subjects; the next run, also after a restart, none.
    [Fact]
    public async Task AWeeklyReportIsMailedOnce()
    {
        using var smtp = SimpleSmtpServer.Start(TestServer.FreePort());
        // A time of 00:00:00 is reached at any moment of the day. teamId 1 relies on the team
        // created next getting id 1.
        using var server = ReportServer(smtp, Report("all", "All [range]", "00:00:00"), Report("team", "[team] report", "00:00:00", teamId: 1));
        var (admin, _) = await server.StartAsync(bob: false);
        // saveTeam answers with the new team's id as its body.
        Assert.Equal("1", await (await server.SendAsync(HttpMethod.Post, "ui-api/teams/saveTeam?name=Design&userIds=1", admin)).Content.ReadAsStringAsync());
        await server.UploadComputerUsageAsync(DateTime.Today.AddDays(-8), DateTime.Today.AddDays(-9));

        await RunMailerAsync();
        var mails = Mails(smtp).OrderBy(a => a.Subject).ToArray();
        Assert.Equal(2, mails.Length);
        // [range] is replaced by text beginning "week", and [team] by the team's name.
        Assert.StartsWith("All week ", mails[0].Subject);
        Assert.Equal("Design report", mails[1].Subject);
        Assert.All(mails, a => Assert.Equal("boss@example.com", a.To.Mailboxes.Single().Address));
        Assert.Contains("Worked work days", mails[0].HtmlBody);
        Assert.DoesNotContain("<td>Active</td>", mails[0].HtmlBody);
        Assert.Contains(">Tags</a>", mails[0].HtmlBody);
        Assert.Contains("cid:logo", mails[0].HtmlBody);

        // No new mail on a second run, nor on a run after the restart, so the sent mark is stored,
        // not held in memory.
        await RunMailerAsync();
        server.Stop();
        Assert.True(server.Run());
        await RunMailerAsync();
        Assert.Equal(2, smtp.ReceivedEmailCount);
    }

    // No mail on a work-free day, nor before the report's time of day.
    [Fact]
    public async Task NoMailOnAWorkFreeDayNorBeforeItsTime()
    {
        using var smtp = SimpleSmtpServer.Start(TestServer.FreePort());
        using var server = ReportServer(smtp, Report("late", "Late", "23:59:59"), Report("now", "Now", "00:00:00"));
        var (admin, _) = await server.StartAsync(bob: false);
        await server.UploadComputerUsageAsync(DateTime.Today.AddDays(-8));
        // Today as M-d-yyyy marks the current day work-free, so no report is sent.
        Assert.Equal(HttpStatusCode.OK, (await SaveWorkFreeDaysAsync(server, admin, DateTime.Today.ToString("M-d-yyyy"))).StatusCode);
        await RunMailerAsync();
        Assert.Equal(0, smtp.ReceivedEmailCount);

        // An empty list clears the work-free days.
        Assert.Equal(HttpStatusCode.OK, (await SaveWorkFreeDaysAsync(server, admin, "")).StatusCode);
        await RunMailerAsync();
        // Late waits for 23:59:59, so only Now is sent.
        Assert.Equal(new[] { "Now" }, Mails(smtp).Select(a => a.Subject));
    }

    private static Task<HttpResponseMessage> SaveWorkFreeDaysAsync(TestServer server, string admin, string dates) =>
        server.SendAsync(HttpMethod.Post, "ui-api/workFreeDays/saveWorkFreeDays?dates=" + dates, admin);

    private static TestServer ReportServer(SimpleSmtpServer smtp, params JObject[] reports) =>
        new(("email.hostName", "127.0.0.1"), ("email.port", smtp.Configuration.Port), ("emailReporting.reports", new JArray(reports)));

    /// <summary>
    /// A null teamId makes it a report of everyone.
    /// </summary>
    private static JObject Report(string id, string subject, string timeOfDay, int? teamId = null) => new()
    {
        ["id"] = id, ["teamId"] = teamId, ["isWeeklySelected"] = true, ["recipients"] = new JArray("boss@example.com"), ["subject"] = subject,
        ["timeOfDay"] = timeOfDay,
    };

    // One run of the scheduled mails, in a scope of the container as MailerService runs it.
    private static Task RunMailerAsync() =>
        Startup.Container.Resolve<IScopedTaskRunner>().ExecuteAsync<Mailer>(a => a.SendMailsAsync(CancellationToken.None), CancellationToken.None);

    private static Task<HttpResponseMessage> PostSettingsAsync(TestServer server, string admin, string query) =>
        server.SendAsync(HttpMethod.Post, "ui-api/mailingSettings/postMailingSettings?fromMail=Reports&fromMailAddress=mt@example.com&" + query, admin);

    private static async Task<JObject> GetSettingsAsync(TestServer server, string admin) =>
        JObject.Parse(await (await server.SendAsync(HttpMethod.Get, "ui-api/mailingSettings/getMailingSettings", admin)).Content.ReadAsStringAsync());

    private static MimeMessage[] Mails(SimpleSmtpServer smtp) =>
        smtp.ReceivedEmail.Select(a => MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(a.Data)))).ToArray();
}
