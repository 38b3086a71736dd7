/*
 * Pairs a resource key with a numeric role id as a value type for equality and hashing, and
 * converts it to and from the text form "resourceKey;roleId".
 */
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Security.ServerRoles
{
	public class ResourceRoleKey
	{
		public ResourceRoleKey(ResourceKey resourceKey, int roleId)
		{
			ResourceKey = resourceKey;
			RoleId = roleId;
		}

		public ResourceKey ResourceKey { get; private set; }
		public int RoleId { get; private set; }

		public override int GetHashCode()
		{
			// The resource key hash is multiplied by 397 and XOR-ed with the role id to mix both
			// fields; a null resource key contributes zero.
			return ((ResourceKey != null ? ResourceKey.GetHashCode() : 0) * 397) ^ RoleId;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as ResourceRoleKey);
		}

		public string Format()
		{
			return $"{ResourceKey.Format()};{RoleId}";
		}

		public static ResourceRoleKey Parse(string value)
		{
			if (value == null) return null;

			var tuple = value.SplitLast(";");

			// int.Parse throws if the text after the split is not a whole number.
			return new ResourceRoleKey(ResourceKey.Parse(tuple.Item1), int.Parse(tuple.Item2));
		}

		protected bool Equals(ResourceRoleKey other)
		{
			return other != null && Equals(ResourceKey, other.ResourceKey) && RoleId == other.RoleId;
		}
	}
}
