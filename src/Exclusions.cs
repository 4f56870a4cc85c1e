using System;

/// <summary>
/// Forcing pvp race only.
/// </summary>
public class Race_ForcePvpGamemode : Game.Exclusion
{
}

/// <summary>
/// The bike boost slots take no boost while this is in force.
/// </summary>
public class UI_DeactivateBikeBoostSlots : Game.Exclusion
{
}

public class UI_HandleBoostEquip : Game.Exclusion
{
	public Action onEquip;
}
