/*
 * Stand-in for the game's smaller parts: TreeLog, Vagon (cart), Ship, Sadle, ImpactEffect,
 * WearNTear, Switch, ZSFX, Game (makes the routed RPCs on Start), Version and Utils.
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

public class WearNTear : MonoBehaviour
{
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
