// Stand-in for the CMS (not part of the bridge): users from site.xml, the current user, single sign-on and
// the membership provider that web.config names.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using System.Xml.Linq;
using Zalratec.Base;
using Zalratec.Core;

namespace Zalratec.Security
{
	/// <summary>A user of the CMS.</summary>
	public interface IUser
	{
		int Id { get; }
		bool IsGuestUser { get; }
		bool EqualsIdentity(IIdentity identity);
	}

	/// <summary>A user listed in site.xml, or the guest user (number 0).</summary>
	public class CmsUser : MembershipUser, IUser
	{
		readonly string name;

		internal CmsUser(int id, string name)
		{
			Id = id;
			this.name = name;
		}

		/// <summary>The guest user, for everyone who is not signed in.</summary>
		public static readonly CmsUser Guest = new CmsUser(0, "Guest");

		public int Id { get; }
		public bool IsGuestUser => Id == 0;
		public override string UserName => name;

		public bool EqualsIdentity(IIdentity identity)
		{
			return identity != null && string.Equals(identity.Name, name, StringComparison.OrdinalIgnoreCase);
		}

		internal static CmsUser Find(Func<XElement, bool> match)
		{
			XElement e = Site.Current?.Data?.Elements("user").FirstOrDefault(match);
			return e == null ? null : new CmsUser((int) e.Attribute("id"), (string) e.Attribute("name"));
		}
	}

	/// <summary>The profile of a user.</summary>
	public class UserProfile
	{
		public UserProfile(IUser user)
		{
			User = user;
		}

		public IUser User { get; }
	}

	/// <summary>The user of the current request, kept in the request's state.</summary>
	public class UserContextBase
	{
		const string Key = "UserContext";
		const string PreviousKey = "UserContext.Previous";

		public static UserContext Current => StateContext.Items[Key] as UserContext;

		/// <summary>Makes a user current; UndoImpersonation goes back to the one before.</summary>
		public static void SetCurrent(UserContext context)
		{
			StateContext.Items[PreviousKey] = Current;
			StateContext.Items[Key] = context;
		}

		public static void SetGuestUser()
		{
			SetCurrent(new UserContext(new UserProfile(CmsUser.Guest)));
		}

		public static void UndoImpersonation()
		{
			StateContext.Items[Key] = StateContext.Items[PreviousKey];
			StateContext.Items.Remove(PreviousKey);
		}

		public static void Clear()
		{
			StateContext.Items.Remove(Key);
			StateContext.Items.Remove(PreviousKey);
		}
	}

	/// <summary>A user in the current request.</summary>
	public class UserContext : UserContextBase
	{
		public UserContext(UserProfile userProfile)
		{
			UserProfile = userProfile;
		}

		public UserProfile UserProfile { get; }
	}

	/// <summary>Single sign-on by the users' tokens in site.xml, carried in the ZalratecSsoToken cookie.</summary>
	public static class SingleSignOnManager
	{
		/// <summary>Tells whether a token belongs to a user.</summary>
		public static bool RefreshToken(string token)
		{
			return CmsUser.Find(e => (string) e.Attribute("token") == token) != null;
		}

		/// <summary>Signs in the user whose token the request's cookie carries.</summary>
		public static void AuthenticateRequest()
		{
			HttpCookie cookie = HttpContext.Current.Request.Cookies["ZalratecSsoToken"];
			CmsUser user = cookie == null ? null : CmsUser.Find(e => (string) e.Attribute("token") == cookie.Value);
			if (user != null)
				HttpContext.Current.User = new GenericPrincipal(new GenericIdentity(user.UserName, "SingleSignOn"), new string[0]);
		}
	}

	/// <summary>Membership of the users in site.xml; it only finds and validates users.</summary>
	public class CmsMembershipProvider : MembershipProvider
	{
		public override string ApplicationName { get; set; }
		public override bool EnablePasswordReset => false;
		public override bool EnablePasswordRetrieval => false;
		public override int MaxInvalidPasswordAttempts => 0;
		public override int MinRequiredNonAlphanumericCharacters => 0;
		public override int MinRequiredPasswordLength => 0;
		public override int PasswordAttemptWindow => 0;
		public override MembershipPasswordFormat PasswordFormat => MembershipPasswordFormat.Clear;
		public override string PasswordStrengthRegularExpression => null;
		public override bool RequiresQuestionAndAnswer => false;
		public override bool RequiresUniqueEmail => false;

		public override MembershipUser GetUser(string username, bool userIsOnline)
		{
			return CmsUser.Find(e => string.Equals((string) e.Attribute("name"), username, StringComparison.OrdinalIgnoreCase));
		}

		public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
		{
			return CmsUser.Find(e => (int) e.Attribute("id") == Convert.ToInt32(providerUserKey));
		}

		public override bool ValidateUser(string username, string password)
		{
			return CmsUser.Find(e => (string) e.Attribute("name") == username && (string) e.Attribute("password") == password) != null;
		}

		public override bool ChangePassword(string username, string oldPassword, string newPassword) => throw new NotSupportedException();
		public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) => throw new NotSupportedException();
		public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) => throw new NotSupportedException();
		public override bool DeleteUser(string username, bool deleteAllRelatedData) => throw new NotSupportedException();
		public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
		public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
		public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
		public override int GetNumberOfUsersOnline() => throw new NotSupportedException();
		public override string GetPassword(string username, string answer) => throw new NotSupportedException();
		public override string GetUserNameByEmail(string email) => throw new NotSupportedException();
		public override string ResetPassword(string username, string answer) => throw new NotSupportedException();
		public override bool UnlockUser(string userName) => throw new NotSupportedException();
		public override void UpdateUser(MembershipUser user) => throw new NotSupportedException();
	}
}

namespace Zalratec.Security.Authentication
{
	/// <summary>Basic authentication.</summary>
	public static class BasicAuthenticationModule
	{
		/// <summary>Tells whether a request carries Basic credentials.</summary>
		public static bool IsBasicAuthenticationRequest(HttpContext context)
		{
			string header = context.Request.Headers["Authorization"];
			return header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase);
		}
	}
}
