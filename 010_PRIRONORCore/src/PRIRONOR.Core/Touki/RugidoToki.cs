/*
 * Plays a roar: Rugir stamps the time that drives the Aparicion ramp and, if the config allows it,
 * starts an emote and a burst. EstallarColor spawns one voice prefab, shakes the camera and passes
 * the visual to the static instance. That instance draws 16 pooled line streaks that fly outward
 * and fade over 0.45 s, animated in Update. The instance is stored in Awake, so until one exists a
 * burst gives only sound and shake.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Core.Touki
{
    public class RugidoToki : MonoBehaviour
    {
        /// <summary>
        /// Size of the streak pool; _lr, _dir and _vel are indexed in parallel up to this count.
        /// </summary>
        private const int Max = 16;
        /// <summary>
        /// Lifetime in seconds of one burst, used both for hiding and for the fade fraction.
        /// </summary>
        private const float Vida = 0.45f;
        /// <summary>
        /// Last instance whose Awake ran; the static burst methods route the visual through it.
        /// </summary>
        private static RugidoToki _inst;
        private readonly LineRenderer[] _lr = new LineRenderer[Max];
        private readonly Vector3[] _dir = new Vector3[Max];
        private readonly float[] _vel = new float[Max];
        /// <summary>
        /// Starting far in the past makes Update treat the pool as expired, so streaks stay hidden
        /// until the first burst.
        /// </summary>
        private float _inicio = -10f;
        private Color _color = Color.white;
        private float _escala = 1f;

        private Vector3 _centro;

        private static readonly string[] Voces = { "sfx_dverger_vo_attack", "sfx_dverger_vo_alerted", "sfx_goblinbrute_alerted" };

        private static float _encendido = -10f;
        private const float Subida = 1.4f;
        /// <summary>
        /// Smoothstep of the time since the last Rugir over 1.4 s; at 0.7 s t=0.5 gives
        /// 0.5*0.5*(3-1)=0.5. Before any roar the -10 start already clamps it to 1.
        /// </summary>
        public static float Aparicion
        {
            get { float t = Mathf.Clamp01((Time.time - _encendido) / Subida); return t * t * (3f - 2f * t); }

        }

        private void Awake()
        {
            _inst = this;
            // One material shared by every streak in the pool.
            Material mat = new Material(Shader.Find("Sprites/Default"));
            for (int i = 0; i < Max; i++)
            {
                GameObject go = new GameObject("MT_RugidoTrazo");
                go.transform.SetParent(transform, false);
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = mat;
                lr.positionCount = 2;
                // World-space points keep each streak where the burst happened even if this object
                // moves.
                lr.useWorldSpace = true;
                lr.numCapVertices = 2;
                lr.enabled = false;
                _lr[i] = lr;
            }
        }

        public static void Rugir(Player p)
        {
            if (p == null) return;
            // The timestamp is set before the config check, so Aparicion ramps even when emote and
            // burst are turned off.
            _encendido = Time.time;
            if (!PRIRONOR.Core.CoreConfig.RugidoManto.Value) return;
            Gesto(p);
            Estallar(p.transform.position, 1f);
        }

        public static void Gesto(Player p)
        {
            // The emote is started only on the ground and outside attacks and swimming.
            if (p != null && p.IsOnGround() && !p.InAttack() && !p.IsSwimming()) p.StartEmote("roar", true);
        }

        public static void Estallar(Vector3 pies, float escala)
        {
            EstallarColor(pies, escala, Color.white);
        }
        public static void EstallarColor(Vector3 pies, float escala, Color color)
        {
            ZNetScene scene = ZNetScene.instance;
            // Names are tried in order; the first prefab the scene resolves is spawned 1.6 above
            // the feet and the loop stops, so at most one voice plays.
            if (scene != null)
                foreach (string nombre in Voces)
                {
                    GameObject pre = scene.GetPrefab(nombre);
                    if (pre == null) continue;
                    UnityEngine.Object.Instantiate(pre, pies + Vector3.up * 1.6f,
                        Quaternion.identity);
                    break;
                }
            // Shake strength and duration scale with the raw escala; escala 1 gives 10 and 0.6.
            if (GameCamera.instance != null) GameCamera.instance.AddShake(pies, 10f * escala, 0.6f * escala, false);
            if (_inst != null) _inst.Estallido(pies + Vector3.up * 1.2f, escala, color);
        }

        private void Estallido(Vector3 centro, float escala, Color color)
        {
            // Streak scale has a floor of 0.5, unlike the camera shake.
            _escala = Mathf.Max(0.5f, escala);
            _color = color;
            _centro = centro;
            _inicio = Time.time;
            for (int i = 0; i < Max; i++)
            {
                // Each streak gets its own slot of the circle plus up to 0.6 slot of jitter; i=4
                // lands between 1.571 and 1.806 rad.
                float ang = (i + UnityEngine.Random.value * 0.6f) / Max * Mathf.PI * 2f;
                // The vertical part ranges from -0.15 to 0.9 before normalizing, which tilts most
                // streaks upward.
                _dir[i] = new Vector3(Mathf.Cos(ang), UnityEngine.Random.Range(-0.15f, 0.9f), Mathf.Sin(ang)).normalized;
                _vel[i] = UnityEngine.Random.Range(7f, 11f) * _escala;
                _lr[i].enabled = true;
            }
        }
        private void Update()
        {
            float edad = Time.time - _inicio;
            // Once the age passes the lifetime, the whole pool is disabled once; checking only the
            // first renderer works because all are enabled and disabled together.
            if (edad > Vida)
            {
                if (_lr[0].enabled) for (int i = 0; i < Max; i++) _lr[i].enabled = false;
                return;
            }
            float u = edad / Vida;
            // The tint is pulled 35% toward white and alpha fades from 0.85 to 0 as u goes from 0
            // to 1.
            Color col = Color.Lerp(_color, Color.white, 0.35f);
            col.a = 0.85f * (1f - u);
            for (int i = 0; i < Max; i++)
            {
                // The outer end moves at full speed and the inner end at 55%, so each streak
                // lengthens: vel 10 at age 0.2 gives a=2.4, b=1.5, a 0.9 long streak.
                float a = 0.4f + _vel[i] * edad;
                float b = 0.4f + _vel[i] * edad * 0.55f;
                _lr[i].SetPosition(0, _centro + _dir[i] * b);
                _lr[i].SetPosition(1, _centro + _dir[i] * a);
                // Width starts at 0.06 times the scale and shrinks to 40% of that by the end.
                _lr[i].widthMultiplier = 0.06f * _escala * (1f - u * 0.6f);
                _lr[i].startColor = col;
                _lr[i].endColor = col;
            }
        }
    }
}
