namespace Services
{
	/// <summary>
	/// A game service: started once at boot, updated every frame, told of pause and resume.
	/// </summary>
	public class Service
	{
		public virtual void StartUp()
		{
		}

		public virtual void Update()
		{
		}

		public virtual void OnApplicationPause(bool pause)
		{
		}
	}
}
