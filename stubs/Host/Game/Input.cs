/*
 * Stand-in for the game's input: ZInput (buttons and keys, fed by the runner through Press/PressKey
 * instead of a device) and PlayerController (the local player's component that turns the buttons
 * into Player.SetControls each physics step, unless input is held off).
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZInput
{
    // Presses asked for by the runner, waiting for a frame; and those down in this frame.
    private static readonly HashSet<string> s_pending = new HashSet<string>();
    private static readonly HashSet<string> s_down = new HashSet<string>();

    public static bool GetButtonDown(string name) => s_down.Contains(name);

    // No button is held longer than its press frame here.
    public static bool GetButton(string name) => s_down.Contains(name);

    public static bool GetKeyDown(KeyCode key) => s_down.Contains("key:" + key);

    public static void Press(string button) => s_pending.Add(button);

    public static void PressKey(KeyCode key) => s_pending.Add("key:" + key);

    // Host side: called before a frame; the pending presses go down when the frame has a physics step.
    internal static void BeginFrame(bool hasPhysicsStep)
    {
        if (!hasPhysicsStep) return;
        s_down.UnionWith(s_pending);
        s_pending.Clear();
    }

    internal static void EndFrame() => s_down.Clear();

    internal static bool Pending => s_pending.Count > 0;
}

public class PlayerController : MonoBehaviour
{
    private static float m_inputDelay;
    private Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    private void FixedUpdate()
    {
        m_inputDelay = Mathf.Max(0f, m_inputDelay - Time.fixedDeltaTime);
        if (m_character == null) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        var attack = ZInput.GetButton("Attack");
        var secondary = ZInput.GetButton("SecondaryAttack");
        var block = ZInput.GetButton("Block");
        m_character.SetControls(Vector3.zero, attack, attack, secondary, secondary, block, block, false, false, false, false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => m_inputDelay <= 0f;

    public static void SetTakeInputDelay(float delay) => m_inputDelay = delay;
}
