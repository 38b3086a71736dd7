/*
 * Serves the web UI's shared report settings API: list, read, create or update, delete, and reset
 * a report's hash, with results returned as view models. Every action first asserts the
 * EditSharedReportsSettings permission. Edit, Delete and Reset then return without doing anything
 * if the caller also holds ModifyNotAllowed. When multitenancy is enabled, reports are scoped to
 * the current user's id as owner, and IsOwnedByCurrentUserAsync guards single-report access. When
 * it is disabled, all reports are visible and the ownership check passes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Tags;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Handlers.WebSite;

[Route("ui-api/sharedReportSettings")]
public class SharedReportSettingsController : Controller {
  readonly SharedReportsDatabase _sharedReportsDatabase;
  readonly IAuthorizer _authorizer;
  readonly IMultitenancySettings _multitenancySettings;
  readonly RequestStore _requestStore;

  public SharedReportSettingsController(SharedReportsDatabase sharedReportsDatabase, IAuthorizer authorizer, IMultitenancySettings multitenancySettings, RequestStore requestStore) {
    _sharedReportsDatabase = sharedReportsDatabase;
    _authorizer = authorizer;
    _multitenancySettings = multitenancySettings;
    _requestStore = requestStore;
  }

  [Authorize]
  [HttpGet]
  [Route("getAll")]
  public async Task<SharedReportSettingsViewModel[]> GetAll(CancellationToken cancellationToken) {
    await _authorizer.AssertAuthorizationAsync(Operation.EditSharedReportsSettings, cancellationToken);
    // Under multitenancy only reports owned by the current user id, as a string, are listed;
    // otherwise every stored report is returned.
    var sharedReports = _multitenancySettings.Enabled
        ? await _sharedReportsDatabase.GetSharedReportsByOwnerAsync(_requestStore.User.UserId.ToString(), cancellationToken)
        : await _sharedReportsDatabase.GetSharedReportsAsync(cancellationToken);
    // The stored integer filter type is cast straight to TagLabelFilterType for the view model.
    return sharedReports.Select(a => new SharedReportSettingsViewModel(a.Id, a.Name, a.Hash, a.TagCombinations, (TagLabelFilterType)a.BillableFilterType)).ToArray();
  }

  [Authorize]
  [HttpGet]
  [Route("get")]
  public async Task<SharedReportSettingsViewModel> Get(int id, CancellationToken cancellationToken) {
    await _authorizer.AssertAuthorizationAsync(Operation.EditSharedReportsSettings, cancellationToken);
    var sharedReport = await _sharedReportsDatabase.GetSharedReportAsync(id, cancellationToken);
    // A zero id or missing report yields a default view model (Id 0, null strings and array)
    // instead of a not-found response.
    if (id == 0 || sharedReport == null)
      return new();
    // A report owned by someone else returns the same empty model as a missing one, so callers
    // cannot tell the two cases apart.
    if (!await IsOwnedByCurrentUserAsync(id, cancellationToken))
      return new();
    return new(sharedReport.Id, sharedReport.Name, sharedReport.Hash, sharedReport.TagCombinations, (TagLabelFilterType)sharedReport.BillableFilterType);
  }

  [Authorize]
  [HttpPost]
  [Route("edit")]
  public async Task Edit(int? id, string name, string tagCombinations, int billableFilterType) {
    await _authorizer.AssertAuthorizationAsync(Operation.EditSharedReportsSettings, CancellationToken.None);
    // A caller holding ModifyNotAllowed gets a silent no-op rather than an error.
    if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None)) return;
    if (string.IsNullOrEmpty(name)) return;
    if (string.IsNullOrEmpty(tagCombinations)) return;
    // Each input line is one tag combination. Lines with any tag failing IsValidTag are dropped.
    // Kept lines are rebuilt by joining their single-casing tags with ", ", and Distinct runs
    // after that rebuild, so two lines that normalize to the same string are stored once.
    var parsedTagCombinations = tagCombinations.SplitIntoLines(StringSplitOptions.None).Where(a => TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(a).All(TagUtil.IsValidTag)).Select(a => string.Join(", ", TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(a))).Distinct().ToArray();
    // A null or zero id creates a new report. Its owner is the current user id under multitenancy
    // and null otherwise.
    if (id is null or 0) {
      await _sharedReportsDatabase.SaveSharedReportAsync(SharedReport.CreateNew(_multitenancySettings.Enabled ? _requestStore.User.UserId.ToString() : null, name, parsedTagCombinations, billableFilterType), CancellationToken.None);
      return;
    }
    // Ownership is checked before loading, so an id outside the caller's reports is ignored
    // without revealing whether it exists.
    if (!await IsOwnedByCurrentUserAsync(id.Value, CancellationToken.None)) return;
    var sharedReport = await _sharedReportsDatabase.GetSharedReportAsync(id.Value, CancellationToken.None);
    if (sharedReport == null) return;
    sharedReport.Update(name, parsedTagCombinations, billableFilterType);
    await _sharedReportsDatabase.SaveSharedReportAsync(sharedReport, CancellationToken.None);
  }

  [Authorize]
  [HttpPost]
  [Route("delete")]
  public async Task Delete(int id) {
    await _authorizer.AssertAuthorizationAsync(Operation.EditSharedReportsSettings, CancellationToken.None);
    if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None)) return;
    if (!await IsOwnedByCurrentUserAsync(id, CancellationToken.None)) return;
    await _sharedReportsDatabase.DeleteSharedReportAsync(id, CancellationToken.None);
  }

  [Authorize]
  [HttpPost]
  [Route("reset")]
  public async Task Reset(int id) {
    await _authorizer.AssertAuthorizationAsync(Operation.EditSharedReportsSettings, CancellationToken.None);
    if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None)) return;
    if (!await IsOwnedByCurrentUserAsync(id, CancellationToken.None)) return;
    var sharedReport = await _sharedReportsDatabase.GetSharedReportAsync(id, CancellationToken.None);
    if (sharedReport == null) return;
    // The reset hash only takes effect once the report is saved, after which Get and GetAll return
    // the new value.
    sharedReport.ResetHash();
    await _sharedReportsDatabase.SaveSharedReportAsync(sharedReport, CancellationToken.None);
  }

  /// <summary>
  /// Returns true when multitenancy is off. Otherwise it loads all of the user's reports and scans
  /// them for the id, e.g. owned ids {3, 7} give true for 7 and false for 5.
  /// </summary>
  async Task<bool> IsOwnedByCurrentUserAsync(int id, CancellationToken cancellationToken) {
    if (!_multitenancySettings.Enabled) return true;
    var ownedReports = await _sharedReportsDatabase.GetSharedReportsByOwnerAsync(_requestStore.User.UserId.ToString(), cancellationToken);
    return ownedReports.Any(a => a.Id == id);
  }
}

/// <summary>
/// The parameterless constructor produces the empty result Get returns for missing or unowned
/// reports.
/// </summary>
public class SharedReportSettingsViewModel {
  public int Id { get; set; }

  public string Name { get; set; }

  public string Hash { get; set; }

  public string[] TagCombinations { get; set; }

  public TagLabelFilterType BillableFilterType { get; set; }

  public SharedReportSettingsViewModel() {
  }

  public SharedReportSettingsViewModel(int id, string name, string hash, string[] tagCombinations, TagLabelFilterType billableFilterType) {
    Id = id;
    Name = name;
    Hash = hash;
    TagCombinations = tagCombinations;
    BillableFilterType = billableFilterType;
  }
}
