/*
 * Loads the reference XML and its override into a fresh Play, then checks the links between
 * records, the patch state left by the override, and lookups that miss.
 */
using System.Linq;
using Game;
using Services;
using Xunit;

public class ReferenceTests
{
	/// <summary>
	/// Applies the base reference before the override, giving every test the same patched data.
	/// </summary>
	private static IReference Load()
	{
		var play = new Play();
		play.AssignReference(TestHost.Resource("reference.xml"));
		play.AssignReferenceOverride(TestHost.Resource("reference_override.xml"));
		return play.reference;
	}

	[Fact]
	public void RecordsComeBackLinked()
	{
		var reference = Load();
		var chain = reference.Get<StaticEventChainRef>("t1_story");
		Assert.Same(chain, reference.Get<StaticEventRef>("t1_story_m2").parentEvtChain);
		Assert.Equal(new[] { "t1_story", "t1_tutorial", "t1_ladder", "t1_daily" }, reference.Get<StaticEventGroupRef>("t1").chains.Select(c => c.id));
		Assert.Same(reference.Get<TrickRef>("t1t1"), reference.Get<TrickGradeRef>("t1t1_g2").parentTrick);
		Assert.Equal("pen_default", reference.Get<StaticEventRef>("t1_story_m1").penalties.id);

		var bike = reference.Get<VehicleRef>("bike_starter");
		Assert.Equal(new[] { "eng_1", "eng_2" }, bike.upgradeChainsByCategory[VehiclePart.Engine].Select(p => p.id));
		Assert.Equal(VehiclePart.Wheels, bike.upgradeChainsByCategory[VehiclePart.Wheels][1].category);

		// Evaluating the torque_1 curve at 0.25 yields 0.75, compared to three decimal places.
		Assert.Equal(0.75f, reference.Get<CurveRef>("torque_1").curve.Evaluate(0.25f), 3);
		Assert.Equal(2, reference.GetAll<IAPRef>().FindAll(i => i.gain_HC > 0).Count);
	}

	[Fact]
	public void OverrideReplacesNamedFieldsAddsNewIdsAndReportsPatches()
	{
		var reference = Load();
		var bike = reference.Get<VehicleRef>("bike_t1b");
		Assert.Equal(700, bike.price_SC);
		Assert.Equal(80, bike.price_HC);
		Assert.Equal(6, bike.upgradeChainsByCategory.Count);
		Assert.Equal(10, reference.Get<CurrencyItemRef>("hc_10").amount);

		// Patch state is tracked per group and per entity field: VehicleRef is Patched and IAPRef
		// is not, while isOnSale is Patched on bike_t1b but not on bike_t1a.
		Assert.Equal(PatchState.Patched, reference.GetPatchStateForGroup(PatchGroup.VehicleRef.ToString()));
		Assert.Equal(PatchState.Unpatched, reference.GetPatchStateForGroup(PatchGroup.IAPRef.ToString()));
		Assert.Equal(PatchState.Patched, reference.GetPatchStateForEntity(bike, "isOnSale"));
		Assert.Equal(PatchState.Unpatched, reference.GetPatchStateForEntity(reference.Get<VehicleRef>("bike_t1a"), "isOnSale"));
	}

	[Fact]
	public void UnknownIdOrOtherTypeGivesNull()
	{
		var reference = Load();
		Assert.Null(reference.Get<VehicleRef>("no_such_bike"));
		// Find with the wrong record type returns null even though the id exists, and a null id
		// gives null rather than throwing.
		Assert.Null(reference.Find<VehiclePartRef>("bike_t1a"));
		Assert.Null(reference.Get<VehicleRef>(null));
	}
}
