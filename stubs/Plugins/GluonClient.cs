// Stand-in for the back end's sign-in client (Gluon): signs in while the network is reachable and reports a drop.
using System;
using UnityEngine;

namespace zenmetor.Gluon
{
	public class GluonClient
	{
		public Endpoint endpoint = Endpoint.DEV;
		/// <summary>
		/// The offline proxy signs in without a network and never drops.
		/// </summary>
		public bool offlineProxy;
		/// <summary>
		/// Called when the network drops while signed in.
		/// </summary>
		public Action onConnectionLost;

		private bool connected;

		public GluonClient()
		{
			new Watcher { client = this };
		}

		public void AttemptAuthentication(Action<bool> onResult, int timeoutSec)
		{
			connected = offlineProxy || Application.internetReachability != NetworkReachability.NotReachable;
			Debug.Log("GLUON: sign-in to " + endpoint + (connected ? " succeeded" : " failed, no network"));
			onResult(connected);
		}

		public bool IsConnectionEstablished()
		{
			return connected;
		}

		private class Watcher : MonoBehaviour
		{
			public GluonClient client;

			private void Update()
			{
				if (client.connected && !client.offlineProxy && Application.internetReachability == NetworkReachability.NotReachable)
				{
					client.connected = false;
					Debug.Log("GLUON: connection lost");
					if (client.onConnectionLost != null)
					{
						client.onConnectionLost();
					}
				}
			}
		}
	}
}
