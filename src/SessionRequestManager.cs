using System.Collections.Generic;
using System.Threading;
using System.Web;

using Zalratec.Base;
using Zalratec.Core;

namespace Zalratec.AspNet.Bridge
{
	/// <summary>
	/// Represents a session id and it's associated requests (if one is ongoing).
	/// </summary>
	class SessionRequest
	{
		private string sessionId;
		private Semaphore semaphore;
		private HttpContext mutexOwner;
		private int refCount;

		/// <summary>
		/// Initializes a new instance of the SessionRequest class.
		/// </summary>
		/// <param name="sessionId">Id of the session.</param>
		internal SessionRequest(string sessionId)
		{
			this.sessionId = sessionId;
			// A semaphore with count 1 acts as a mutex that is not tied to a thread. The request
			// may therefore release it on a different thread than the one that acquired it.
			this.semaphore = new Semaphore(1, 1);
			this.mutexOwner = null;
			// The creating request counts as the first one.
			this.refCount = 1;
		}

		/// <summary>
		/// Gets the session id.
		/// </summary>
		internal string SessionId
		{
			get { return sessionId; }
		}

		/// <summary>
		/// Gets the current lock owner.
		/// </summary>
		internal HttpContext Owner
		{
			get { return mutexOwner; }
		}

		/// <summary>
		/// Gets the number of active requests in the session.
		/// </summary>
		internal int Count
		{
			get { return refCount; }
		}

		/// <summary>
		/// Acquires a lock, waiting until the current active request is complete.
		/// </summary>
		internal void AcquireLock(HttpContext current)
		{
			semaphore.WaitOne();

			mutexOwner = current;
		}

		/// <summary>
		/// Releases the lock and decreases the request count.
		/// </summary>
		internal void ReleaseLock(HttpContext current)
		{
			if (mutexOwner != current)
			{
				throw new ZalratecException("Lock not owned by current HttpContext.");
			}

			mutexOwner = null;
			// The count drops only on release. A request that registered but never unregisters
			// keeps the entry alive and blocks later requests in the session.
			refCount--;

			semaphore.Release();

			if (refCount == 0)
			{
				// Close runs only when no request is counted. The manager removes the entry under
				// the same lock, so no new waiter can pick up a closed semaphore.
				semaphore.Close();
			}
		}

		/// <summary>
		/// Increases the request count.
		/// </summary>
		internal void IncreaseCount()
		{
			refCount++;
		}
	}

	/// <summary>
	/// The session request manager.
	/// </summary>
	static class SessionRequestManager
	{
		private static Dictionary<string, SessionRequest> sessions = new Dictionary<string, SessionRequest>();

		/// <summary>
		/// Determines the session id of the current request, and registers it at the manager.
		/// If this is the first seen request, this thread will get access, otherwise it has to wait.
		/// </summary>
		/// <param name="current">The ASP.NET current context.</param>
		internal static void RegisterRequest(HttpContext current)
		{
			SessionRequest session;
			string sessionId = GetSessionId(current);

			// The count changes under the dictionary lock, but the wait happens outside it, so
			// requests from other sessions are not blocked.
			lock (sessions)
			{
				if (sessions.TryGetValue(sessionId, out session))
				{
					session.IncreaseCount();
				}
				else
				{
					session = new SessionRequest(sessionId);

					sessions[sessionId] = session;
				}
			}

			// This blocks until earlier requests in the same session finish, so requests in one
			// session run one at a time.
			session.AcquireLock(current);

			// The id is stored so UnregisterRequest uses the same key even if the cookie changes
			// during the request.
			current.Items["SessionRequestManager.Id"] = sessionId;
		}

		/// <summary>
		/// Notifies the manager that the current request is complete. Will release a lock.
		/// </summary>
		/// <param name="current">The ASP.NET current context.</param>
		internal static void UnregisterRequest(HttpContext current)
		{
			SessionRequest session;
			string sessionId = current.Items["SessionRequestManager.Id"] as string;

			lock (sessions)
			{
				if (!sessions.TryGetValue(sessionId, out session))
				{
					throw new ZalratecException("Unable to unregister an unknown request.");
				}

				session.ReleaseLock(current);

				if (session.Count == 0)
				{
					sessions.Remove(sessionId);
				}
			}
		}

		/// <summary>
		/// Gets the session id.
		/// </summary>
		/// <param name="current">The ASP.NET current context.</param>
		/// <returns>The id of the session.</returns>
		private static string GetSessionId(HttpContext current)
		{
			// Without a session cookie, the client address is used. Cookieless clients sharing one
			// address are serialized together.
			return current.Request?.Cookies[CmsClient.SessionCookieName]?.Value ?? current.Request.UserHostAddress;
		}
	}
}
