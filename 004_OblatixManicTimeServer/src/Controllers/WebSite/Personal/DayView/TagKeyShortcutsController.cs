/*
 * Provides authorized web endpoints to list, add or replace, and delete the tagging key shortcuts
 * stored in global app settings. Each endpoint reads a settings snapshot. Save and delete then
 * build a new full array and write it back through an updater, and the change is written only when
 * that updater is committed. Shortcuts are matched by their single key character, so saving with a
 * key that already exists replaces that entry instead of adding another.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.DayView;

[Route("ui-api/personal/tagKeyShortcuts")]
public class TagKeyShortcutsController : Controller
{
    private readonly GlobalAppSettings _globalAppSettings;

    public TagKeyShortcutsController(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }


    [Authorize]
    [HttpGet]
    [Route("get")]
    public TagKeyShortcut[] Get()
    {
        return _globalAppSettings.GetSnapshot().GetTaggingKeyShortcuts()
            .Select(TagShortcut.ToTagKeyShortcut).ToArray();
    }

    [Authorize]
    [HttpPost]
    [Route("save")]
    public async Task<TagKeyShortcut> SaveTagKeyShortcut([FromBody] TagKeyShortcut tagKeyShortcut)
    {
        if (!tagKeyShortcut.IsValid())
        {
            // Invalid input returns null instead of an error status, and the settings are left
            // unchanged.
            return null;
        }

        var existingTagKeyShortcuts = _globalAppSettings.GetSnapshot().GetTaggingKeyShortcuts()
            .Select(TagShortcut.ToTagKeyShortcut).ToArray();
        // Only the key is compared, so a new shortcut for a key already in use replaces the old
        // one.
        var tag = existingTagKeyShortcuts.FirstOrDefault(a => a.Key == tagKeyShortcut.Key);

        if (tag is not null)
        {
            // Replaces the entry in its existing position, so the order of the shortcuts is kept.
            existingTagKeyShortcuts[Array.IndexOf(existingTagKeyShortcuts, tag)] = tagKeyShortcut;
        }
        else
        {
            var keyShortcutList = existingTagKeyShortcuts.ToList();
            keyShortcutList.Add(tagKeyShortcut);
            existingTagKeyShortcuts = keyShortcutList.ToArray();
        }

        using (var updater = await _globalAppSettings.GetUpdaterAsync())
        {
            // The whole list is written back, not just the changed entry.
            updater.SetTaggingKeyShortcuts(existingTagKeyShortcuts
                .Select(TagShortcut.FromTagKeyShortcut).ToArray());
            await updater.CommitAsync();
        }

        return tagKeyShortcut;
    }

    [Authorize]
    [HttpPost]
    [Route("delete")]
    public async Task<bool> DeleteTagShortcut(char key)
    {
        // Delete works on the stored shortcut values directly, without converting them.
        var existingTagKeyShortcuts = _globalAppSettings.GetSnapshot().GetTaggingKeyShortcuts();
        var shortcut = existingTagKeyShortcuts.FirstOrDefault(a => a.Key == key);

        if (shortcut == null)
        {
            // False means no shortcut had this key, and nothing is written.
            return false;
        }

        var shortcutList = existingTagKeyShortcuts.ToList();
        shortcutList.Remove(shortcut);
        existingTagKeyShortcuts = shortcutList.ToArray();

        using (var updater = await _globalAppSettings.GetUpdaterAsync())
        {
            updater.SetTaggingKeyShortcuts(existingTagKeyShortcuts);
            await updater.CommitAsync();
        }

        return true;
    }
}
