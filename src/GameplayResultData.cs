/// <summary>
/// What a finished race gives back; CurrencyData holds a GameplayPVPResult after a PVP race.
/// </summary>
public class GameplayResultData
{
	public object CurrencyData;
}

public class GameplayPVPResult
{
	public bool NewTierUnlocked;
}
