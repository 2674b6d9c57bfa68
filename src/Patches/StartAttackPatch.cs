/*
 * Hooks the mana shield into play for the local player. Casting gates attack starts, landed
 * ManaBall projectiles are reported once, ShieldGenerator projectile checks are passed on to
 * ManaShieldDisk, and block input is cleared while the shield is held.
 */
using HarmonyLib;
using ManaShield.Shield;
using UnityEngine;

namespace ManaShield.Patches
{
	/// <summary>
	/// For the local player holding the mana shield, Casting decides whether an attack may
	/// start (AllowStart for secondary, AllowShot for primary); a refused attack doesn't start.
	/// A secondary attack that did start is reported to Casting.Started.
	/// </summary>
	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
	internal static class StartAttackPatch
	{
		static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result, out bool __state)
		{
			// __state tells the postfix whether to report a start. It is true only for an allowed
			// secondary attack by the local shield holder.
			__state = false;
			if (__instance != Player.m_localPlayer || !ManaShieldItem.IsManaShield(__instance.GetCurrentWeapon()))
				return true;

			// allow starts true, so the attack goes ahead unless the guarded call assigns false.
			bool allow = true;
			if (secondaryAttack)
				Log.Guard("StartAttack prefix", () => allow = Casting.AllowStart((Player)__instance));
			else
				Log.Guard("StartAttack prefix", () => allow = Casting.AllowShot((Player)__instance));
			if (!allow)
			{
				// Skipping the original leaves this false __result for the caller. Harmony still
				// runs the postfix, but __state is false on this path.
				__result = false;
				return false;
			}
			__state = secondaryAttack;
			return true;
		}

		static void Postfix(Humanoid __instance, bool __result, bool __state)
		{
			// Started is reported only when the original actually started the attack.
			if (__state && __result)
				Log.Guard("StartAttack postfix", () => Casting.Started((Player)__instance));
		}
	}

	/// <summary>
	/// The first hit of a ManaBall projectile marks the ball as spawned; if the local player
	/// threw it, the landing goes to Casting.BallLanded together with the weapon that fired it.
	/// </summary>
	[HarmonyPatch(typeof(Projectile), "OnHit")]
	internal static class ProjectileOnHitPatch
	{
		/// <summary>
		/// Accessors for Projectile's private m_didHit, m_owner and m_weapon fields.
		/// </summary>
		private static readonly AccessTools.FieldRef<Projectile, bool> DidHit = AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
		private static readonly AccessTools.FieldRef<Projectile, Character> Owner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
		private static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> Weapon = AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_weapon");

		static void Postfix(Projectile __instance, Vector3 hitPoint)
		{
			var ball = __instance.GetComponent<ManaBall>();
			// Spawned makes this run once per ball even if OnHit fires again. It is set before the
			// owner check, so other players' balls are marked but not reported.
			if (ball == null || ball.Spawned || !DidHit(__instance)) return;
			ball.Spawned = true;
			var owner = Owner(__instance);
			if (owner != null && owner == Player.m_localPlayer)
			{
				var staff = Weapon(__instance);
				Log.Guard("Projectile.OnHit postfix", () => Casting.BallLanded((Player)owner, ball, hitPoint, staff));
			}
		}
	}

	/// <summary>
	/// After ShieldGenerator.CheckProjectile, ManaShieldDisk gets to look at the projectile.
	/// </summary>
	[HarmonyPatch(typeof(ShieldGenerator), "CheckProjectile")]
	internal static class CheckProjectilePatch
	{
		static void Postfix(Projectile projectile)
		{
			// Both tests use Unity's object checks, so null or destroyed projectiles are skipped.
			if (projectile != null && projectile)
				Log.Guard("ShieldGenerator.CheckProjectile postfix", () => ManaShieldDisk.CheckProjectile(projectile));
		}
	}

	/// <summary>
	/// While the local player's current weapon is the mana shield, the block inputs passed
	/// to Player.SetControls are cleared.
	/// </summary>
	[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
	internal static class PlayerSetControlsPatch
	{
		static void Prefix(Player __instance, ref bool block, ref bool blockHold)
		{
			if (__instance == Player.m_localPlayer && ManaShieldItem.IsManaShield(__instance.GetCurrentWeapon()))
			{
				block = false;
				blockHold = false;
			}
		}
	}
}
