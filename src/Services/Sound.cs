/*
 * Starts the sound manager when the service starts up.
 */
using UnityEngine;

namespace Services
{
	public class Sound : Service
	{
		#region Service impl
		
		public override void StartUp()
		{
			base.StartUp(); 
			SRSoundManager.Activate();
		}
		
		#endregion
	}
}
