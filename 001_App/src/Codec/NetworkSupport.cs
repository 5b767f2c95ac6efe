namespace Codec
{
	using System.Collections.Generic;
	using System.Net;
	using System.Threading;
	
	internal static class NetworkSupport
	{
		/// <summary>
		/// Gives a caller that holds requests open (the card long poll) its own connection group,
		/// so its held request neither waits for nor blocks the other requests to the same server.
		/// Id 0 is the shared group. A released group's connections are closed once its last
		/// request is over.
		/// </summary>
		internal static class ServicePointGuard
		{
			private static int lastId;
			private static readonly Dictionary<int, ServicePoint> active = new Dictionary<int, ServicePoint>();
			
			public static int Acquire()
			{
				int id = Interlocked.Increment(ref lastId);
				lock (active)
				{
					active[id] = null;
				}
				return id;
			}
			
			public static void Release(int id)
			{
				ServicePoint point;
				lock (active)
				{
					active.TryGetValue(id, out point);
					active.Remove(id);
				}
				if (point != null)
				{
					point.CloseConnectionGroup(GroupName(id));
				}
			}
			
			/// <summary>
			/// Puts the request into the connection group of id, before it is sent.
			/// </summary>
			public static void Assign(HttpWebRequest request, int id)
			{
				if (id == 0)
				{
					return;
				}
				request.ConnectionGroupName = GroupName(id);
				lock (active)
				{
					if (active.ContainsKey(id))
					{
						active[id] = request.ServicePoint;
					}
				}
			}
			
			/// <summary>
			/// Called when the request is over.
			/// </summary>
			public static void Finish(HttpWebRequest request)
			{
				string group = request.ConnectionGroupName;
				if (group == null)
				{
					return;
				}
				lock (active)
				{
					if (active.ContainsKey(int.Parse(group.Substring(2))))
					{
						return;
					}
				}
				request.ServicePoint.CloseConnectionGroup(group);
			}
			
			private static string GroupName(int id)
			{
				return "sp" + id;
			}
		}
	}
}
