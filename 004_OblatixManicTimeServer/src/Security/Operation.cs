/*
 * Lists the operations that authorization checks are made against, from viewing and editing
 * timelines, teams and settings to invoices, plugins and content. Members get implicit values from
 * 0 in order, so inserting or reordering changes their numbers.
 */
namespace Oblatix.ManicTime.Server.Security
{
    public enum Operation
    {
        ViewTimelines,
        EditServerRoles,
        EditTeams,
        EditTimelines,
        RenameEnvironment,
        EditTagCombinationLists,
        CreateSetup,
        EditSettings,
        EditWorktimeSettings,
        EditGeneralSettings,
        EditScreenshotsSettings,
        EditEmailReportsSettings,
        EditServerFolders,
        EditSharedReportsSettings,
        ViewInvoices,
        ManagePlugins,
        EditContent,
        ModifyNotAllowed,
        AccessDenied,
    }
}
