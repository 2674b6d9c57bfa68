/*
 * Stand-in for the game's smaller parts: TreeLog, Vagon (cart), Ship, Sadle, ImpactEffect,
 * WearNTear, Switch, ZSFX, Game (makes the routed RPCs on Start; each physics step it runs every
 * character's CustomFixedUpdate, as the game's updater does), Version and Utils.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeLog : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Vagon : MonoBehaviour
{
    // The character pulling the cart; nothing in the stand-in hitches one.
    private Character m_attachedTo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    private bool IsAttached(Character character) => character != null && m_attachedTo == character;
}

public class Ship : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Sadle : MonoBehaviour
{
    // The rider's player id; nothing in the stand-in rides.
    private long m_user;

    private long GetUser() => m_user;
}

public class ImpactEffect : MonoBehaviour
{
    public HitData.DamageTypes m_damages;
    public float m_minVelocity;
    public float m_maxVelocity;
}

/// <summary>A building piece: its health is kept on its ZDO, as a character's is.</summary>
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Takes the hit's total damage off the health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("health", Mathf.Max(0f, zdo.GetFloat("health", m_health) - hit.GetTotalDamage()));
    }
}

public class Switch : MonoBehaviour
{
}

public class ZSFX : MonoBehaviour
{
}

public class Game : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (ZRoutedRpc.instance == null) new ZRoutedRpc();
    }

    private void FixedUpdate()
    {
        foreach (Character c in Character.GetAllCharacters().ToArray()) c.CustomFixedUpdate(Time.fixedDeltaTime);
    }
}

public static class Version
{
    public static readonly string CurrentVersion = "1.0.0";
    public static readonly uint m_networkVersion = 1;
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}
