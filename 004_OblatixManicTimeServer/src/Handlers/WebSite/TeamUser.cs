using System;

namespace Oblatix.ManicTime.Server.Handlers.WebSite {
	public class TeamsModel {
		/// <summary>
		/// Filled by TeamsController.Get with id, name and member count only, without the members
		/// themselves.
		/// </summary>
		public TeamModel[] TeamWithUsers { get; set; }
	}

	public class TeamsHandler_AddUsers {
		public string[] MissingUsers { get; set; }
		public int NoOfInsertedUsers { get; set; }
		public int GroupId { get; set; }
	}

	/// <summary>
	/// Represents ManicTime user.
	/// </summary>
	public class User {
		/// <summary>
		/// String that combines UserId and UserType together to form manic time user key
		/// </summary>
		public string Key { get; private set; }

		/// <summary>
		/// Gets ManicTime user name
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Gets User id
		/// </summary>
		public int UserId { get; private set; }

		/// <summary>
		/// Gets user type
		/// </summary>
		public int UserType { get; private set; }

		/// <summary>
		/// Gets whether user is selected
		/// </summary>
		public bool IsSelected { get; private set; }

		/// <summary>
		/// Creates user
		/// </summary>
		public User(int userId, string name, bool isSelected) {
			UserId = userId;
			Name = name;
			IsSelected = isSelected;
			// This constructor always sets type 1, so Key is always "<id>;1"; for example, userId
			// 42 gives "42;1".
			UserType = 1;
			Key = $"{UserId};{UserType}";
		}
	}
}
