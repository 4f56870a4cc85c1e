/*
 * Read access to the inventory; PlayRules hands out its live list.
 */
using System.Collections.Generic;

namespace Game
{
	public interface IPlayInfo
	{
		List<ItemRef> GetInventory();
	}
}
