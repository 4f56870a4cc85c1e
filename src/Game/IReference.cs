using System.Collections.Generic;

namespace Game
{
	/// <summary>
	/// The reference data store. Get and Find give null for an unknown id.
	/// </summary>
	public interface IReference
	{
		T Get<T>(string id) where T : class;
		T Find<T>(string id) where T : class;
		List<T> GetAll<T>() where T : class;
		PatchState GetPatchStateForGroup(string group);
		PatchState GetPatchStateForEntity(PricedRef entity, string field);
	}
}
