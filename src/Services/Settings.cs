/*
 * Loads and saves sound and music volumes in PlayerPrefs under a version key; StartUp loads them
 * into SRSoundManager.
 */
using UnityEngine;

namespace Services
{
	public class Settings: Service
	{
		#region Service impl
		public override void StartUp()
		{
			base.StartUp();
			Load();
		}

		#endregion
		
		#region External
		public void Load()
		{
			// A missing ver key counts as 1, and any other version leaves the volumes untouched.
			// Missing volume keys default to 1.0.
			int ver = PlayerPrefs.HasKey("ver") ? PlayerPrefs.GetInt("ver"): 1;
			switch (ver)
			{
			case 1:
				SRSoundManager.smInstance.VolumeSounds = PlayerPrefs.HasKey("soundVol") ? PlayerPrefs.GetFloat("soundVol") : 1.0f;
				SRSoundManager.smInstance.VolumeMusic = PlayerPrefs.HasKey("musicVol") ? PlayerPrefs.GetFloat("musicVol") : 1.0f;
				break;
			}
		}
		
		public void Save()
		{
			PlayerPrefs.SetInt("ver", 1);
			PlayerPrefs.SetFloat("soundVol", SRSoundManager.smInstance.VolumeSounds);
			PlayerPrefs.SetFloat("musicVol", SRSoundManager.smInstance.VolumeMusic);
			PlayerPrefs.Save();    		
		}
		#endregion
	}

}
