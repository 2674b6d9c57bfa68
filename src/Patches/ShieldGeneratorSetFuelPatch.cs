/*
 * Takes fuel changes from shield generators that carry a ManaShieldBubble and gives them to the
 * bubble; other generators are untouched.
 */
using HarmonyLib;
using ManaShield.Shield;

namespace ManaShield.Patches
{
	/// <summary>
	/// A generator that carries a ManaShieldBubble hands its fuel change to
	/// ManaShieldBubble.RouteDrain instead of running the original SetFuel; other
	/// generators run as usual.
	/// </summary>
	[HarmonyPatch(typeof(ShieldGenerator), "SetFuel")]
	internal static class ShieldGeneratorSetFuelPatch
	{
		private static bool Prefix(ShieldGenerator __instance, float fuel)
		{
			var bubble = __instance.GetComponent<ManaShieldBubble>();
			if (bubble == null) return true;
			Log.Guard("ShieldGenerator.SetFuel", () => bubble.RouteDrain(fuel));
			// Returning false skips the original SetFuel.
			return false;
		}
	}
}
