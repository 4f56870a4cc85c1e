public static class ForcedUpdate
{
	/// <summary>
	/// The game's store page, from the settings.
	/// </summary>
	public static string GetUpdateURL()
	{
		return Env.ids.updateUrl;
	}
}
