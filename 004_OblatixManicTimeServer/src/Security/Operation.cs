namespace Oblatix.ManicTime.Server.Security
{
    /// <summary>What a server role permits; <see cref="ModifyNotAllowed"/> and <see cref="AccessDenied"/> take away.</summary>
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
        /// <summary>The user may look but not change (anonymous or demo users).</summary>
        ModifyNotAllowed,
        AccessDenied,
    }
}
