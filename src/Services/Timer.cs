using System;

namespace Services
{
	/// <summary>
	/// Fires onTick once for every period of play time that Tick adds up.
	/// </summary>
	public class Timer
	{
		public Action onTick;

		private float periodMs;
		private float elapsedMs;

		public Timer(float periodMs)
		{
			this.periodMs = periodMs;
		}

		public void Tick(int deltaMs)
		{
			elapsedMs += deltaMs;
			while (periodMs > 0 && elapsedMs >= periodMs)
			{
				elapsedMs -= periodMs;
				LangUtils.InvokeEvent(onTick);
			}
		}
	}
}
