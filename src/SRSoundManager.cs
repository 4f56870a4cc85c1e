using UnityEngine;

/// <summary>
/// The sound manager: one instance, made by Activate, holding the volumes (0 to 1).
/// </summary>
public class SRSoundManager
{
	public static SRSoundManager smInstance;

	private float volumeSounds = 1.0f;
	private float volumeMusic = 1.0f;

	public float VolumeSounds
	{
		get { return volumeSounds; }
		set { volumeSounds = Mathf.Clamp01(value); }
	}

	public float VolumeMusic
	{
		get { return volumeMusic; }
		set { volumeMusic = Mathf.Clamp01(value); }
	}

	public static void Activate()
	{
		if (smInstance == null)
		{
			smInstance = new SRSoundManager();
		}
	}
}
