/*
 * An example plug-in for ManaShieldApi (a BepInEx plug-in that needs ManaShield). On Awake it gives
 * HelmetMage 4 max mana while carried. Keys, each calling the API once:
 *   F6  StartBubble(player, 6 m, stationary, 100 damage per mana)
 *   F7  StartBubble(player, 8 m, mobile, 50 damage per mana, 1.5 m up)
 *   F8  SetBubbleHeight(bubble, 2.5 m)
 *   F9  AbsorbDamage(bubble, 200, a point on the bubble); logs the result (false for a stale handle)
 *   F10 StopBubble(bubble)
 * After each, it logs HasBubble, LocalBubble, GetMana, GetMaxMana, MinManaToCast and Version.
 */
using BepInEx;
using UnityEngine;

namespace ManaShield.Example
{
    [BepInPlugin("example.manashieldapi", "Mana Shield Example", "1.0.0")]
    [BepInDependency("ValvoVex.ManaShield", BepInDependency.DependencyFlags.HardDependency)]
    public class ExamplePlugin : BaseUnityPlugin
    {
        // The last handle seen; kept after StopBubble so F9 can show a stale handle fails.
        private ZDOID _bubble = ZDOID.None;

        private void Awake()
        {
            ManaShieldApi.RegisterManaItem("HelmetMage", 4f);
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (ZInput.GetKeyDown(KeyCode.F6)) Report("StartBubble", _bubble = ManaShieldApi.StartBubble(player, 6f, false, 100f));
            if (ZInput.GetKeyDown(KeyCode.F7)) Report("StartBubble (raised)", _bubble = ManaShieldApi.StartBubble(player, 8f, true, 50f, 1.5f));
            if (ZInput.GetKeyDown(KeyCode.F8))
            {
                ManaShieldApi.SetBubbleHeight(_bubble, 2.5f);
                Report("SetBubbleHeight 2.5", _bubble);
            }
            if (ZInput.GetKeyDown(KeyCode.F9))
            {
                GameObject go = ZNetScene.instance.FindInstance(_bubble);
                Vector3 point = (go != null ? go.transform.position : player.transform.position) + Vector3.forward * 3f;
                Report("AbsorbDamage 200", ManaShieldApi.AbsorbDamage(_bubble, 200f, point));
            }
            if (ZInput.GetKeyDown(KeyCode.F10))
            {
                ManaShieldApi.StopBubble(_bubble);
                Report("StopBubble", _bubble);
            }
        }

        private void Report(string call, object result)
        {
            Player p = Player.m_localPlayer;
            Logger.LogInfo($"{call} -> {result}; HasBubble={ManaShieldApi.HasBubble(p)}, LocalBubble={ManaShieldApi.LocalBubble}, " +
                $"mana={ManaShieldApi.GetMana(p):0.##}/{ManaShieldApi.GetMaxMana(p):0.##}, MinManaToCast={ManaShieldApi.MinManaToCast:0.##}, Version={ManaShieldApi.Version}");
        }
    }
}
