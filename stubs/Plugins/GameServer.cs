// Stand-in for the game-server command channel: answers serverUtcTime with its own clock on a later frame.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Server
{
	public class Cmd_serverUtcTime
	{
		public class Request
		{
			public class Parameters
			{
			}
		}

		public class Response
		{
			public DateTime serverTime;
		}
	}

	public class CgsClient
	{
		private List<Action> pending = new List<Action>();

		public CgsClient()
		{
			new Runner { client = this };
		}

		public bool HasPendingMessages()
		{
			return pending.Count > 0;
		}

		public void SendCmd_serverUtcTime(Cmd_serverUtcTime.Request.Parameters parameters, Action<Cmd_serverUtcTime.Response> onResponse)
		{
			pending.Add(() => onResponse(new Cmd_serverUtcTime.Response { serverTime = DateTime.UtcNow }));
		}

		// Answers what is owed once a frame, while the network is reachable.
		private class Runner : MonoBehaviour
		{
			public CgsClient client;

			private void Update()
			{
				if (Application.internetReachability == NetworkReachability.NotReachable)
				{
					return;
				}
				var answers = client.pending.ToArray();
				client.pending.Clear();
				foreach (Action answer in answers)
				{
					answer();
				}
			}
		}
	}
}
