// Stand-in for Valheim's ZInput (assembly_valheim): named buttons mapped to keys as the game's defaults
// (plus the ones mods add), and key/mouse reads, all from UnityEngine.Input. No gamepad.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    public static ZInput instance { get; private set; }

    private readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>();

    private static int s_frameRaton = -1;
    private static Vector3 s_ratonAnterior;
    private static Vector2 s_deltaRaton;

    public static void Initialize()
    {
        if (instance == null)
            instance = new ZInput();
    }

    private ZInput()
    {
        AddButton("Attack", KeyCode.Mouse0);
        AddButton("SecondaryAttack", KeyCode.Mouse2);
        AddButton("Block", KeyCode.Mouse1);
        AddButton("Forward", KeyCode.W);
        AddButton("Backward", KeyCode.S);
        AddButton("Left", KeyCode.A);
        AddButton("Right", KeyCode.D);
        AddButton("Jump", KeyCode.Space);
        AddButton("Crouch", KeyCode.LeftControl);
        AddButton("Run", KeyCode.LeftShift);
        AddButton("ToggleWalk", KeyCode.C);
        AddButton("AutoRun", KeyCode.Q);
        AddButton("Use", KeyCode.E);
        AddButton("Hide", KeyCode.R);
        AddButton("GP", KeyCode.F);
        AddButton("Sit", KeyCode.X);
        AddButton("Inventory", KeyCode.Tab);
        AddButton("Map", KeyCode.M);
        AddButton("Menu", KeyCode.Escape);
        AddButton("Chat", KeyCode.Return);
        AddButton("AltPlace", KeyCode.LeftShift);
        AddButton("Remove", KeyCode.Mouse2);
        AddButton("BuildMenu", KeyCode.Mouse1);
        KeyCode[] numeros = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8 };
        for (int i = 0; i < numeros.Length; i++)
            AddButton("Hotbar" + (i + 1), numeros[i]);
    }

    /// <summary>
    /// The repeat delay and interval are dropped in this stub, unlike in the game.
    /// </summary>
    public void AddButton(string name, KeyCode key, float repeatDelay = 0f, float repeatInterval = 0f)
    {
        m_buttons[name] = key;
    }

    // The key bound to the button, as the game's texts name it ("$KEY_Use").
    public string GetBoundKeyString(string name) => m_buttons.TryGetValue(name, out KeyCode key) ? key.ToString() : "";

    private static bool Tecla(string name, out KeyCode key)
    {
        key = KeyCode.None;
        return instance != null && instance.m_buttons.TryGetValue(name, out key) && key != KeyCode.None;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Tecla(name, out KeyCode k) && Input.GetKey(k);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Tecla(name, out KeyCode k) && Input.GetKeyDown(k);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => Tecla(name, out KeyCode k) && Input.GetKeyUp(k);

    /// <summary>
    /// logError is ignored in these key reads.
    /// </summary>
    public static bool GetKey(KeyCode key, bool logError = true) => Input.GetKey(key);

    public static bool GetKeyDown(KeyCode key, bool logError = true) => Input.GetKeyDown(key);

    public static bool GetKeyUp(KeyCode key, bool logError = true) => Input.GetKeyUp(key);

    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);

    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    // The wheel's turn this frame, in notches (positive: up).
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    // How far the mouse moved since it was last read (read every frame: since the previous frame).
    public static Vector2 GetMouseDelta()
    {
        if (s_frameRaton != Time.frameCount)
        {
            Vector3 ahora = Input.mousePosition;
            s_deltaRaton = s_frameRaton < 0 ? Vector2.zero : new Vector2(ahora.x - s_ratonAnterior.x, ahora.y - s_ratonAnterior.y);
            s_ratonAnterior = ahora;
            s_frameRaton = Time.frameCount;
        }
        return s_deltaRaton;
    }

    /// <summary>
    /// This stub has no gamepad support at all, unlike the game's ZInput, so this is always false.
    /// </summary>
    public static bool IsGamepadActive() => false;
}
