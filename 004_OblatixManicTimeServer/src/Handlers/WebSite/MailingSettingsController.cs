/*
 * Serves HTTP endpoints under ui-api/mailingSettings that read, replace, clear and test the
 * server's global SMTP e-mail settings. Every endpoint except the two mail-sending ones also
 * requires the "IsNotCloud" policy. Each write action first checks whether the caller holds
 * Operation.ModifyNotAllowed and, if so, returns quietly without changes; only after that does it
 * assert EditSettings. Settings are read from a GlobalAppSettings snapshot and written through a
 * global-scope updater that is committed inside a using block. PostMailingSettings validates input
 * against the predefined provider list and, for a non-custom provider, replaces the caller's
 * connection values with that provider's own.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using System;

namespace Oblatix.ManicTime.Server.Handlers.WebSite;

[Route("ui-api/mailingSettings")]
public class MailingSettingsController : Controller
{
    private readonly PredefinedSmtpProviderDic _predefinedSmtpProviderDic;
    private readonly RequestStore _requestStore;
    private readonly Mailer _mailer;
    private readonly IAuthorizer _authorizer;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TranslationCache _translationCache;
    public MailingSettingsController(PredefinedSmtpProviderDic predefinedSmtpProviderDic, RequestStore requestStore, Mailer mailer, IAuthorizer authorizer, GlobalAppSettings globalAppSettings, TranslationCache translationCache)
    {
        _predefinedSmtpProviderDic = predefinedSmtpProviderDic;
        _requestStore = requestStore;
        _mailer = mailer;
        _authorizer = authorizer;
        _globalAppSettings = globalAppSettings;
        _translationCache = translationCache;
    }

    [Authorize(Policy = "IsNotCloud")]
    [HttpGet("getPredefinedSmtpProviders")]
    public async Task<object> GetPredefinedSmtpProviders(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.EditSettings, cancellationToken).ConfigureAwait(false);
        return _predefinedSmtpProviderDic.GetAll();
    }

    [Authorize(Policy = "IsNotCloud")]
    [HttpGet("getMailingSettings")]
    public async Task<EmailSettings> GetMailingSettings(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.EditSettings, cancellationToken).ConfigureAwait(false);
        var settings = _globalAppSettings.GetSnapshot();
        var vm = new EmailSettings(settings);
        // In demo mode, anyone who is not the demo admin sees a fixed placeholder instead of the
        // stored SMTP username.
        if (settings.DemoEnabled() && _requestStore.IsDemoAdmin == false)
        {
            vm.Username = "MailUser";
        }

        return vm;
    }

    [Authorize(Policy = "IsNotCloud")]
    [HttpPost("removeEmailAccount")]
    public async Task RemoveEmailAccount()
    {
        // Holding ModifyNotAllowed marks a caller who is barred from changes, so the request ends
        // as a success with nothing deleted, before EditSettings is even asserted.
        bool modifyNotAllowed = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed).ConfigureAwait(false);
        if(modifyNotAllowed)
        {
            return;
        }

        await _authorizer.AssertAuthorizationAsync(Operation.EditSettings).ConfigureAwait(false);
        using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false))
        {
            updater.DeleteEmailSettings();
            await updater.CommitAsync().ConfigureAwait(false);
        }
    }

    [Authorize(Policy = "IsNotCloud")]
    [HttpPost("postMailingSettings")]
    public async Task PostMailingSettings(string fromMail, string? fromMailAddress,
        int predefinedSmtpProviderId, int? port, string hostName,
        bool sslEnabled, bool authEnabled, string username, string password, bool passwordChanged)
    {
        bool modifyNotAllowed = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed).ConfigureAwait(false);
        if(modifyNotAllowed)
        {
            return;
        }

        await _authorizer.AssertAuthorizationAsync(Operation.EditSettings).ConfigureAwait(false);


        var predefinedSmtpProviders = _predefinedSmtpProviderDic.GetAll();
        // Invalid input is reported only as a generic exception with no detail about which rule
        // failed.
        if (! ValidateMailingParams(predefinedSmtpProviderId, predefinedSmtpProviders, port, hostName, authEnabled, username, password, passwordChanged, sslEnabled))
        {
            throw new Exception("Mailing settings validation failed.");
        }


        // For any provider other than Custom, the submitted port, host, SSL and auth flags are
        // discarded and overwritten. Only Custom keeps the caller's connection details.
        if (predefinedSmtpProviderId != PredefinedSmtpProviderDic.Custom)
        {
            var predefinedSmtpProvider = _predefinedSmtpProviderDic.Get(predefinedSmtpProviderId);

            port = predefinedSmtpProvider.Port;
            hostName = predefinedSmtpProvider.HostName;
            sslEnabled = predefinedSmtpProvider.SslEnabled;
            authEnabled = predefinedSmtpProvider.AuthEnabled;
        }

        using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false))
        {
            // A blank display name or the literal "ManicTime Report" deletes the stored key
            // instead of saving the value.
            if (string.IsNullOrWhiteSpace(fromMail) || fromMail == "ManicTime Report")
                updater.Delete("email.fromDisplayName");
            else
                updater.SetEmailFromDisplayName(fromMail);

            updater.SetEmailFromAddress(string.IsNullOrWhiteSpace(fromMailAddress) ? null : fromMailAddress);
            // A provider id of 0 is stored as null rather than as 0.
            updater.SetEmailSmtpProviderId(predefinedSmtpProviderId == default(int) ? (int?)null : predefinedSmtpProviderId);
            updater.SetEmailPort(port);
            updater.SetEmailHostName(string.IsNullOrWhiteSpace(hostName) ? null : hostName);
            updater.SetEmailAuthEnabled(authEnabled);
            updater.SetEmailSslEnabled(sslEnabled);
            updater.SetEmailUsername(string.IsNullOrWhiteSpace(username) ? null : username);

            // The password is rewritten only when the client flags it as changed, so an unchanged
            // form leaves the stored value in place. A null password clears it; any other value is
            // stored after Util.Encrypt.
            if (passwordChanged)
            {
                updater.SetEmailPassword(password == null ? null : Util.Encrypt(password));
            }

            await updater.CommitAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Unlike the settings endpoints, this one does not require the "IsNotCloud" policy. It sends
    /// through the configured mailer to the given recipients string.
    /// </summary>
    [Authorize]
    [HttpPost("sendTestMail")]
    public async Task SendTestMail(string recipients)
    {
        bool modifyNotAllowed = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed).ConfigureAwait(false);
        if(modifyNotAllowed)
        {
            return;
        }

        await _authorizer.AssertAuthorizationAsync(Operation.EditSettings).ConfigureAwait(false);
        await _mailer.SendTestMailAsync(recipients).ConfigureAwait(false);
    }

    [Authorize]
    [HttpPost("sendDemoMail")]
    public async Task SendDemoMail(string email, CancellationToken cancellationToken)
    {
        var settings = _globalAppSettings.GetSnapshot();
        if (!settings.DemoEnabled())
        {
            return;
        }
        var mailSettings = settings.GetEmail();
        if (mailSettings == null)
        {
            return;
        }

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        await _mailer.SendMailAsync(DateTime.Now, email, null, false, translation.Mapper.GetValueOrDefault("emailMessage.everyoneSubjectTemplate"), CancellationToken.None, new[] { MailReportType.Monthly }).ConfigureAwait(false);
    }

    /// <summary>
    /// Rejects an id that is not in the provider list. For Custom, it requires a port and a host
    /// name, and with SSL the port must be 465; for example, Custom with SSL on 587 fails. With
    /// auth enabled, a username is always required, but a password only when it is being changed.
    /// </summary>
    private bool ValidateMailingParams(int predefinedSmtpProviderId, List<PredefinedSmtpProvider> predefinedSmtpProviders, int? port, string hostName, bool authEnabled, string username, string password, bool passwordChanged, bool sslEnabled)
    {
        if (predefinedSmtpProviders.All(x => x.Id != predefinedSmtpProviderId))
        {
            return false;
        }
        if (predefinedSmtpProviderId == PredefinedSmtpProviderDic.Custom)
        {
            if ((port == null || (sslEnabled && port != 465)))
            {
                return false;
            }

            if (string.IsNullOrEmpty(hostName))
            {
                return false;
            }
        }

        if (authEnabled)
        {
            if (string.IsNullOrEmpty(username))
            {
                return false;
            }

            if (passwordChanged && string.IsNullOrEmpty(password))
            {
                return false;
            }
        }

        return true;
    }
}
