/*
 * Defines a fixed registry of server roles, each with an id, display name, visibility flag and the
 * operations it grants. Every static role field is built through CreateServerRole, which adds the
 * role to a shared id-keyed dictionary and rebuilds the All array. The static fields are
 * initialised in declaration order, so roles become reachable through Get and All as each field is
 * assigned. Role ids are not sequential in declaration order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Security.ServerRoles
{
	public class ServerRole
	{
		/// <summary>
		/// This must stay declared above the role fields. Static initialisers run in textual order,
		/// and every role field adds to this dictionary while it is being created.
		/// </summary>
		private static readonly Dictionary<int, ServerRole> _serverRoles = new Dictionary<int, ServerRole>();

		public static readonly ServerRole Administrator = CreateServerRole(1, "Administrator", true,
			Operation.ViewTimelines,
			Operation.EditServerRoles,
			Operation.EditTeams,
			Operation.EditTimelines,
			Operation.RenameEnvironment,
			Operation.EditTagCombinationLists,
			Operation.CreateSetup,
			Operation.EditSettings,
			Operation.EditWorktimeSettings,
			Operation.EditGeneralSettings,
			Operation.EditScreenshotsSettings,
			Operation.EditEmailReportsSettings,
			Operation.EditServerFolders,
			Operation.EditSharedReportsSettings,
			Operation.ViewInvoices,
			Operation.ManagePlugins
		);

		public static readonly ServerRole ContentReader = CreateServerRole(2, "Content reader", true,
			Operation.ViewTimelines
		);

		public static readonly ServerRole ContentEditor = CreateServerRole(7, "Content editor", true,
			Operation.ViewTimelines,
			Operation.EditContent,
			Operation.EditTagCombinationLists
		);

		/// <summary>
		/// Hidden from visible role lists and, unlike Administrator, also includes
		/// ModifyNotAllowed.
		/// </summary>
		public static readonly ServerRole AnonymousAdmin = CreateServerRole(3, "Anonymous administrator", false,
			Operation.ViewTimelines,
			Operation.EditServerRoles,
			Operation.EditTeams,
			Operation.EditTimelines,
			Operation.RenameEnvironment,
			Operation.EditTagCombinationLists,
			Operation.CreateSetup,
			Operation.EditSettings,
			Operation.EditWorktimeSettings,
			Operation.EditGeneralSettings,
			Operation.EditServerFolders,
			Operation.EditScreenshotsSettings,
			Operation.EditEmailReportsSettings,
			Operation.ModifyNotAllowed,
			Operation.EditSharedReportsSettings,
			Operation.ViewInvoices,
			Operation.ManagePlugins
		);

		public static readonly ServerRole AnonymousRegular = CreateServerRole(6, "Anonymous regular user", false, Operation.ModifyNotAllowed);


		//Not allowed operations: CreateSetup, EditTeams, EditServerRoles, RenameEnvironment, EditSettings, EditServerRoles, EditWorktimeSettings
		public static readonly ServerRole RegularUser = CreateServerRole(4, "Regular user", true);

		/// <summary>
		/// The only operation granted is AccessDenied.
		/// </summary>
		public static readonly ServerRole NoPermissions = CreateServerRole(5, "No permissions", true, Operation.AccessDenied);

		private ServerRole(int serverRoleId, string name, bool isVisible, params Operation[] permissions)
		{
			ServerRoleId = serverRoleId;
			Name = name;
			IsVisible = isVisible;
			Permissions = permissions;
		}

		public int ServerRoleId { get; }
		public string Name { get; }
		public bool IsVisible { get; }
		public Operation[] Permissions { get; }
		public static ServerRole[] All { get; private set; }

		public static ServerRole Get(int serverRoleId)
		{
			// Throws KeyNotFoundException for an id that has no registered role.
			return _serverRoles[serverRoleId];
		}

		private static ServerRole CreateServerRole(int serverRoleId, string name, bool isVisible, params Operation[] permissions)
		{
			var serverRole = new ServerRole(serverRoleId, name, isVisible, permissions);
			// Dictionary.Add throws on a duplicate id, which would make initialisation of the type
			// fail.
			_serverRoles.Add(serverRoleId, serverRole);
			// Rebuilt after every addition, so it contains every role once the last static field
			// has been created.
			All = _serverRoles.Values.ToArray();

			return serverRole;
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
