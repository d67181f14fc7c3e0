// Stand-in for Valheim's GameCamera (assembly_valheim): the main camera; follows the local player from behind, or
// flies free (movement keys and mouse) when free fly is on. It renders nothing.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;
    public static GameCamera instance => m_instance;

    public float m_distance = 4f;
    public float m_height = 1.8f;
    public float m_freeFlySpeed = 20f;
    public float m_freeFlySensitivity = 2f;

    private bool m_freeFly;
    private float m_freeFlyYaw;
    private float m_freeFlyPitch;
    private float m_shakeIntensity;

    private void Awake()
    {
        m_instance = this;
        m_camera = GetComponentInChildren<Camera>();
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.F11))
            ScreenShot();
        UpdateMouseCapture();
    }

    // While the player plays the game holds the mouse (locked and hidden); an open window or the console frees it.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        if (!InventoryGui.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible() && !Console.IsVisible())
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
        else
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        if (m_freeFly)
            UpdateFreeFly(dt);
        else
            UpdateCamera(dt);
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - dt);
    }

    public static bool InFreeFly() => m_instance != null && m_instance.m_freeFly;

    public void ToggleFreeFly()
    {
        m_freeFly = !m_freeFly;
        Vector3 e = transform.rotation.eulerAngles;
        m_freeFlyYaw = e.y;
        m_freeFlyPitch = e.x;
    }

    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
            return;
        // The wheel zooms between the limits; the view tilts with the player's look (mouse up and down) behind the body.
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        Transform t = player.transform;
        Vector3 cabeza = t.position + Vector3.up * m_height;
        float alto = Mathf.Clamp(player.GetLookDir().y, -0.999f, 0.999f);
        Vector3 mira = t.forward * Mathf.Sqrt(1f - alto * alto) + Vector3.up * alto;
        transform.position = cabeza - mira * m_distance;
        transform.rotation = Quaternion.LookRotation(cabeza - transform.position, Vector3.up);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateFreeFly(float dt)
    {
        Vector2 raton = ZInput.GetMouseDelta();
        m_freeFlyYaw += raton.x * m_freeFlySensitivity;
        m_freeFlyPitch = Mathf.Clamp(m_freeFlyPitch - raton.y * m_freeFlySensitivity, -89f, 89f);
        transform.rotation = Quaternion.Euler(m_freeFlyPitch, m_freeFlyYaw, 0f);
        Vector3 mover = Vector3.zero;
        if (ZInput.GetButton("Forward")) mover += transform.forward;
        if (ZInput.GetButton("Backward")) mover -= transform.forward;
        if (ZInput.GetButton("Right")) mover += transform.right;
        if (ZInput.GetButton("Left")) mover -= transform.right;
        if (ZInput.GetButton("Jump")) mover += Vector3.up;
        if (ZInput.GetButton("Crouch")) mover -= Vector3.up;
        float rapidez = ZInput.GetButton("Run") ? m_freeFlySpeed * 3f : m_freeFlySpeed;
        transform.position += mover.normalized * rapidez * dt;
    }

    // Shakes the view when the point is within range of the camera; stronger the closer it is.
    public void AddShake(Vector3 point, float range, float strength, bool continous = false)
    {
        float d = Vector3.Distance(point, transform.position);
        if (d > range)
            return;
        float fuerza = strength * (1f - d / range);
        m_shakeIntensity = continous ? Mathf.Max(m_shakeIntensity, fuerza) : m_shakeIntensity + fuerza;
    }

    // Nothing is rendered, so there is no picture to save.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ScreenShot()
    {
    }

    private Camera m_camera;

    // The zoom limits the game keeps m_distance between (MT Magia widens them while the Mk armour is worn and puts them back).
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;

    // Metres the view moves in or out per notch of the mouse wheel.
    public float m_zoomSens = 1f;
}
