/*
 * Joins the add-on's public entry points to the host calls that start them: the attack trigger
 * spawns a pending bubble cast, each character's physics step and each new log, cart and boat go
 * to BodyBlocker, melee damage to characters and pieces is checked against shields, the HUD update
 * drives the mana bar, the game's start registers the RPCs, and the pick menu keeps player input
 * off while open.
 */
using HarmonyLib;
using ManaShield.Shield;
using ManaShield.UI;
using UnityEngine;

namespace ManaShield.Patches
{
	/// <summary>
	/// An attack's trigger by the local player reaches Casting.Triggered, which spawns the bubble
	/// of a cast in flight.
	/// </summary>
	[HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
	internal static class AttackTriggerPatch
	{
		private static readonly AccessTools.FieldRef<Attack, Humanoid> Character = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

		static void Postfix(Attack __instance)
		{
			var character = Character(__instance);
			if (character != null && character == Player.m_localPlayer)
				Log.Guard("Attack.OnAttackTrigger postfix", () => Casting.Triggered((Player)character));
		}
	}

	/// <summary>
	/// After a character's physics step, BodyBlocker keeps it out of shields, only while any
	/// shield blocks bodies.
	/// </summary>
	[HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
	internal static class CharacterStepPatch
	{
		static void Postfix(Character __instance)
		{
			if (BodyBlocker.Any)
				Log.Guard("Character.CustomFixedUpdate postfix", () => BodyBlocker.StepCharacter(__instance));
		}
	}

	/// <summary>New logs, carts and boats are handed to BodyBlocker when they wake.</summary>
	[HarmonyPatch(typeof(TreeLog), "Awake")]
	internal static class TreeLogAwakePatch
	{
		static void Postfix(TreeLog __instance) => Log.Guard("TreeLog.Awake postfix", () => BodyBlocker.TrackLog(__instance));
	}

	[HarmonyPatch(typeof(Vagon), "Awake")]
	internal static class VagonAwakePatch
	{
		static void Postfix(Vagon __instance) => Log.Guard("Vagon.Awake postfix", () => BodyBlocker.TrackCart(__instance));
	}

	[HarmonyPatch(typeof(Ship), "Awake")]
	internal static class ShipAwakePatch
	{
		static void Postfix(Ship __instance) => Log.Guard("Ship.Awake postfix", () => BodyBlocker.TrackBoat(__instance));
	}

	/// <summary>
	/// A melee hit that a shield stops never reaches the character: the original Damage is
	/// skipped.
	/// </summary>
	[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
	internal static class CharacterDamagePatch
	{
		static bool Prefix(Character __instance, HitData hit)
		{
			bool blocked = false;
			Log.Guard("Character.Damage prefix", () => blocked = BodyBlocker.BlocksMelee(hit, __instance.GetCenterPoint()));
			return !blocked;
		}
	}

	/// <summary>
	/// The same for a building piece, aimed at the centre of its collider (else its position).
	/// </summary>
	[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
	internal static class WearNTearDamagePatch
	{
		static bool Prefix(WearNTear __instance, HitData hit)
		{
			bool blocked = false;
			Log.Guard("WearNTear.Damage prefix", () =>
			{
				var col = __instance.GetComponentInChildren<Collider>();
				blocked = BodyBlocker.BlocksMelee(hit, col != null ? col.bounds.center : __instance.transform.position);
			});
			return !blocked;
		}
	}

	/// <summary>Each HUD update also updates the mana bar.</summary>
	[HarmonyPatch(typeof(Hud), "Update")]
	internal static class HudUpdatePatch
	{
		static void Postfix(Hud __instance) => Log.Guard("ManaHud.Update", () => ManaHud.Update(__instance, Player.m_localPlayer, Time.deltaTime));
	}

	/// <summary>The game's start, once ZRoutedRpc exists, registers the shield RPCs.</summary>
	[HarmonyPatch(typeof(Game), "Start")]
	internal static class GameStartPatch
	{
		static void Postfix() => Log.Guard("Mana.RegisterRpcs", Mana.RegisterRpcs);
	}

	/// <summary>
	/// While the pick menu is open, and on the frame it closed, the player takes no input.
	/// </summary>
	[HarmonyPatch(typeof(PlayerController), "TakeInput")]
	internal static class TakeInputPatch
	{
		static void Postfix(ref bool __result)
		{
			if (ShieldMenu.BlocksInput) __result = false;
		}
	}
}
