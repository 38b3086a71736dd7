using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Autofac;
using MimeKit;
using netDumbster.smtp;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace ManicTimeServer.Tests;

public class MailSenderTests
{
    // A forgotten password: one mail to the user, whose link sets the new password; an empty address is refused, an unknown one is no user.
    [Fact]
    public async Task TheResetMailArrivesAndItsLinkSetsThePassword()
    {
        using var smtp = SimpleSmtpServer.Start(TestServer.FreePort());
        // Server points email.hostName and email.port at this SMTP server.
        using var server = Server(smtp);
        Assert.True(server.Run("addadmin", "-u", "bob@example.com", "-p", "Old-pass11"));
        Assert.True(server.Run());

        // The mixed-case address still finds bob; the mail goes to the stored lowercase address.
        Assert.Equal(HttpStatusCode.OK, (await ResetAsync(server, "Bob@Example.com")).StatusCode);
        var (to, secret, type) = LastMail(smtp, 1);
        // The link's type is 1 for a reset, matching setPasswordType 1 below.
        Assert.Equal(("bob@example.com", "1"), (to, type));
        var response = await server.SendAsync(HttpMethod.Post, "ui-api/account/setPassword/" + secret,
            json: new JObject { ["password"] = "New-pass22", ["confirmPassword"] = "New-pass22", ["setPasswordType"] = 1 });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        await server.CookieAsync("bob@example.com", "New-pass22");
        // Once the new password is set, the old one is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.LoginAsync("bob@example.com", "Old-pass11")).StatusCode);

        Assert.Equal(HttpStatusCode.BadRequest, (await ResetAsync(server, "")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await ResetAsync(server, "nobody@example.com")).StatusCode);
        // Neither the empty nor the unknown address sent a mail; the count is still the first one.
        Assert.Equal(1, smtp.ReceivedEmailCount);

        // A link older than a day no longer sets the password, even before the hourly cleanup drops it.
        await ResetAsync(server, "bob@example.com");
        var users = Startup.Container.Resolve<IUserDatabase>();
        var bob = (await users.GetAllUsersAsync()).Single(a => a.Username == "bob@example.com");
        // Moves the reset two days back, past the one-day limit, on a copy made with "with".
        await users.SaveAsync(bob with { PasswordResetDate = DateTime.Now.AddDays(-2) });
        // The stored secret converted to the form the mailed link carries.
        var late = await server.SendAsync(HttpMethod.Post, "ui-api/account/setPassword/" + bob.PasswordResetSecret.FromBase64(),
            json: new JObject { ["password"] = "Late-pass33", ["confirmPassword"] = "Late-pass33", ["setPasswordType"] = 1 });
        Assert.Equal(HttpStatusCode.Unauthorized, late.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.LoginAsync("bob@example.com", "Late-pass33")).StatusCode);
        // The refused late attempt changed nothing; New-pass22 still signs in.
        await server.CookieAsync("bob@example.com", "New-pass22");
    }

    // A new user's activation mail; its link activates the user, after which no activation mail is sent (403).
    [Fact]
    public async Task TheActivationMailArrivesAndAnActiveUserGetsNone()
    {
        using var smtp = SimpleSmtpServer.Start(TestServer.FreePort());
        using var server = Server(smtp);
        var (admin, _) = await server.StartAsync("admin@example.com", bob: false);
        var ann = await CreateAsync(server, admin, "ann@example.com");

        Assert.Equal(HttpStatusCode.OK, (await SendActivationMailAsync(server, admin, ann)).StatusCode);
        var (to, secret, type) = LastMail(smtp, 1);
        // The activation link has type 0, matching setPasswordType 0 below.
        Assert.Equal(("ann@example.com", "0"), (to, type));
        var response = await server.SendAsync(HttpMethod.Post, "ui-api/account/setPassword/" + secret,
            json: new JObject { ["password"] = "Ann-pass11", ["confirmPassword"] = "Ann-pass11", ["setPasswordType"] = 0 });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        await server.CookieAsync("ann@example.com", "Ann-pass11");

        // Once the user is active, sending the mail is refused with 403 and no mail goes out; the
        // count stays at 1.
        Assert.Equal(HttpStatusCode.Forbidden, (await SendActivationMailAsync(server, admin, ann)).StatusCode);
        Assert.Equal(1, smtp.ReceivedEmailCount);
    }

    // With the SMTP server down the request still succeeds and the user shows a mail error, also after a restart; a later good send clears it.
    [Fact]
    public async Task AFailedSendIsRecordedUntilAGoodOne()
    {
        var port = TestServer.FreePort();
        var smtp = SimpleSmtpServer.Start(port);
        // Started and stopped only to get a port nothing listens on; the same port is reused
        // below.
        smtp.Stop();
        using var server = Server(smtp);
        var (admin, _) = await server.StartAsync("admin@example.com", bob: false);
        var ann = await CreateAsync(server, admin, "ann@example.com");

        // The send fails, yet the request answers 200; the failure shows only as hasMailError.
        Assert.Equal(HttpStatusCode.OK, (await SendActivationMailAsync(server, admin, ann)).StatusCode);
        Assert.True(await HasMailErrorAsync(server, admin, ann));
        server.Stop();
        Assert.True(server.Run());
        admin = await server.CookieAsync("admin@example.com", "Secret-pass1");
        Assert.True(await HasMailErrorAsync(server, admin, ann));

        // Listens on the port the settings already name, so no settings change is needed.
        using var restarted = SimpleSmtpServer.Start(port);
        Assert.Equal(HttpStatusCode.OK, (await SendActivationMailAsync(server, admin, ann)).StatusCode);
        Assert.False(await HasMailErrorAsync(server, admin, ann));
        // The count is this new server's own, so 1 means only the good send arrived.
        Assert.Equal("ann@example.com", LastMail(restarted, 1).To);
    }

    private static TestServer Server(SimpleSmtpServer smtp) =>
        new(("email.hostName", "127.0.0.1"), ("email.port", smtp.Configuration.Port));

    private static async Task<int> CreateAsync(TestServer server, string admin, string username)
    {
        var response = await server.SendAsync(HttpMethod.Post, $"ui-api/users/create?username={username}&name=Ann&roleId=4", admin);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (int)JObject.Parse(await response.Content.ReadAsStringAsync())["userId"]!;
    }

    private static Task<HttpResponseMessage> ResetAsync(TestServer server, string email) =>
        server.SendAsync(HttpMethod.Post, "ui-api/account/resetPassword", json: new JObject { ["email"] = email });

    private static Task<HttpResponseMessage> SendActivationMailAsync(TestServer server, string admin, int userId) =>
        server.SendAsync(HttpMethod.Post, "ui-api/users/sendActivationMail?userId=" + userId, admin);

    private static async Task<bool> HasMailErrorAsync(TestServer server, string admin, int userId)
    {
        var users = JArray.Parse(await (await server.SendAsync(HttpMethod.Get, "ui-api/users", admin)).Content.ReadAsStringAsync());
        return (bool)users.Single(a => (int)a["userId"]! == userId)["hasMailError"]!;
    }

    private static (string To, string Secret, string Type) LastMail(SimpleSmtpServer smtp, int count)
    {
        Assert.Equal(count, smtp.ReceivedEmailCount);
        var message = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(smtp.ReceivedEmail.Last().Data)));
        // The link points at the server's setPassword page with a hex secret (group 1) and a
        // one-digit type (group 2). A failed match prints the HTML body.
        var link = Regex.Match(message.HtmlBody, @"href=""http://127\.0\.0\.1:\d+/setPassword/([0-9a-f]+)\?type=(\d)""");
        Assert.True(link.Success, message.HtmlBody);
        return (message.To.Mailboxes.Single().Address, link.Groups[1].Value, link.Groups[2].Value);
    }
}
