/*
 * Plays a wind push around a player. Spawn places an expanding, fading cyan ring at the player's
 * feet and adds either trailing wind lines or a ring of them. Update then emits three wind bursts
 * from the player while the object lives for 0.8 seconds.
 */
using UnityEngine;

namespace PRIRONOR.Magia;

public class WindImpulseVfx : MonoBehaviour
{
    private Player _player;
    private Vector3 _direction;
    private LineRenderer _ring;
    private Material _material;
    private float _age;
    private int _burst;
    private bool _hojas = true;

    public static void Spawn(Player player, Vector3 direction, bool hojas = true)
    {
        if (!MTMagiaPlugin.EfectosPropios.Value) return;
        var go = new GameObject("MT_ImpulsoVientoVFX");
        go.transform.position = player.transform.position + Vector3.up * 0.12f;
        var v = go.AddComponent<WindImpulseVfx>();
        v._player = player;
        v._direction = direction.normalized;
        v._hojas = hojas;
        v._material = Vfx.NewMaterial(Texture2D.whiteTexture, new Color(0.65f, 0.95f, 1f, 1f));
        v._ring = go.AddComponent<LineRenderer>();
        v._ring.sharedMaterial = v._material;
        v._ring.useWorldSpace = false;
        v._ring.loop = true;
        v._ring.positionCount = 48;
        v._ring.widthMultiplier = 0.07f;
        Destroy(go, 0.8f);
        var direccion = Vector3.ProjectOnPlane(direction, Vector3.up);
        // A horizontal part longer than 0.5 units gets 4 streaks trailing opposite the push. A
        // near-vertical push gets a ring of 5 single streaks instead.
        if (direccion.sqrMagnitude > 0.25f)
            VientoLineas.Spawn(player.transform.position + Vector3.up * 0.8f, -direccion, 5f, 4);
        else VientoLineas.Anillo(player.transform.position + Vector3.up * 0.2f, 3f, 5, 1);
    }

    private void Update()
    {
        _age += Time.deltaTime;
        // Bursts fire at 0, 0.12 and 0.24 s and follow the player. They stop once the player is
        // gone or dead.
        if (_player && !_player.IsDead() && _burst < 3 && _age >= _burst * 0.12f)
        {
            Vfx.Wind(_player.transform.position + Vector3.up * 0.85f, -_direction,
                5f, 24f, new Color(0.65f, 0.95f, 1f, 1f), _hojas);
            _burst++;
        }
        // The radius grows from 0.25 to 2 over 0.75 s while alpha falls to zero. At 0.375 s the
        // radius is 1.125.
        var t = Mathf.Clamp01(_age / 0.75f);
        var r = Mathf.Lerp(0.25f, 2f, t);
        for (var i = 0; i < 48; i++)
        {
            var a = i * Mathf.PI * 2f / 48f;
            _ring.SetPosition(i, new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
        }

        var color = new Color(0.65f, 0.95f, 1f, 1f - t);
        _ring.startColor = color;
        _ring.endColor = color;
    }

    private void OnDestroy()
    {
        if (_material) Destroy(_material);
    }
}
