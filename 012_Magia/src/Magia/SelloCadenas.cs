/*
 * Draws two short-lived spell effects and suppresses loot from far-off destruction.
 * SelloCadenas.Lanzar spawns two chains that grow from the caster toward the target at a fixed
 * speed. On arrival they run the callback, then hold, fade and destroy themselves. SelloVisual
 * builds a cage of rings and bars that follows a target until its timer ends. SinBotinLejano keeps
 * timed zones that Harmony patches on tree logs and item drops consult; objects found in a zone
 * are queued and network-destroyed on a later Update, while mob drop routines raise a counter that
 * switches zones off.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Magia
{
	/// Una cadena mágica que ves cruzar del caster al objetivo.
	public class SelloCadenas : MonoBehaviour
	{
		/// <summary>
		/// Chain growth in units per second; a target 8 units away is reached in 0.25 s.
		/// </summary>
		private const float Velocidad = 32f;
		/// <summary>
		/// Seconds the chains stay fully opaque after arrival; with Apagado the object lives 0.95 s
		/// past arrival.
		/// </summary>
		private const float Tensas = 0.6f;
		private const float Apagado = 0.35f;
		private static readonly Color Luz = new Color(0.55f, 0.85f, 1f, 1f);
		private Player _caster;
		private Character _target;
		private Action _alLlegar;
		private LineRenderer[] _cadenas;
		/// <summary>
		/// _avance is the current chain length; _llegada stays at -1 while travelling and then
		/// holds the arrival time, so it doubles as the arrived flag.
		/// </summary>
		private float _avance, _llegada = -1f;
		/// <summary>
		/// Last known target point; it keeps its value once the target dies or vanishes, so the
		/// chain still lands there.
		/// </summary>
		private Vector3 _objetivo;

		public static void Lanzar(Player caster, Character target, Action alLlegar)
		{
			// With own effects disabled, the callback runs at once and nothing is drawn.
			if (!MTMagiaPlugin.EfectosPropios.Value) { alLlegar(); return; }
			GameObject go = new GameObject("MT_SelloCadenas");
			var s = go.AddComponent<SelloCadenas>();
			s._caster = caster;
			s._target = target;
			s._alLlegar = alLlegar;
			// Two chains, mirrored by the sign chosen in Update.
			s._cadenas = new[] { s.Cadena(go.transform), s.Cadena(go.transform) };
		}

		private LineRenderer Cadena(Transform parent)
		{
			GameObject o = new GameObject("Cadena");
			o.transform.SetParent(parent, false);
			LineRenderer lr = o.AddComponent<LineRenderer>();
			lr.positionCount = 16;
			lr.widthMultiplier = 0.16f;
			lr.textureMode = LineTextureMode.Tile;
			lr.numCapVertices = 2;
			lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			lr.receiveShadows = false;
			lr.sharedMaterial = MaterialesCompartidos.Particulas(false, Eslabones(), -1);
			lr.sharedMaterial.mainTextureScale = new Vector2(3f, 1f);
			lr.startColor = lr.endColor = Luz;
			return lr;
		}

		private void Update()
		{
			// Losing the caster ends the effect without invoking the callback.
			if (_caster == null) { Destroy(gameObject); return; }
			Vector3 origen = _caster.transform.position + Vector3.up * 1.3f + _caster.transform.right * 0.35f;
			if (_target != null && !_target.IsDead()) _objetivo = _target.GetCenterPoint();
			float distancia = Vector3.Distance(origen, _objetivo);
			if (_llegada < 0f)
			{
				// Growth is clamped to the distance, and arrival is stamped once, which also ends
				// this branch.
				_avance += Velocidad * Time.deltaTime;
				if (_avance >= distancia)
				{
					_avance = distancia;
					_llegada = Time.time;
					Fx.Visual("fx_StaffShield_Hit", _objetivo, 2f);
					// Callback exceptions are logged so the fade still runs and the object is
					// still destroyed.
					try { _alLlegar?.Invoke(); }
					catch (Exception e) { MTMagiaPlugin.Log.LogWarning("Sello: " + e.Message); }
				}
			}
			float t = _llegada < 0f ? 0f : Time.time - _llegada;
			if (t > Tensas + Apagado) { Destroy(gameObject); return; }
			// Example: t = 0.775 gives 1 - 0.175/0.35 = 0.5.
			float alfa = t <= Tensas ? 1f : 1f - (t - Tensas) / Apagado;
			Vector3 dir = (_objetivo - origen).normalized;
			// Perpendicular to the chain; if dir is vertical the cross product is near zero, so
			// the caster's right is used instead.
			Vector3 lado = Vector3.Cross(dir, Vector3.up).normalized;
			if (lado.sqrMagnitude < 0.01f) lado = _caster.transform.right;
			for (int i = 0; i < _cadenas.Length; i++)
			{
				LineRenderer lr = _cadenas[i];
				float mano = i == 0 ? 1f : -1f;
				int puntos = lr.positionCount;
				for (int p = 0; p < puntos; p++)
				{
					// tt runs 0..1 over the 16 points, spreading them along the current length.
					float tt = p / (float)(puntos - 1);
					float avance = _avance * tt;
					// Sin(tt·π) pins both ends; the mid-chain swing is 0.35 while travelling and
					// 0.06 once taut.
					float anchoOnda = (_llegada < 0f ? 0.35f : 0.06f) * Mathf.Sin(tt * Mathf.PI);
					float fase = tt * 10f + Time.time * 8f;
					// A rotating offset in the side/up plane gives a helix; mano mirrors the
					// second chain.
					Vector3 ondulacion = (lado * Mathf.Cos(fase) + Vector3.up * Mathf.Sin(fase)) * anchoOnda * mano;
					lr.SetPosition(p, origen + dir * avance + ondulacion);
				}
				Color c = new Color(Luz.r, Luz.g, Luz.b, alfa);
				lr.startColor = lr.endColor = c;
				// Reading material gives this renderer its own copy, so scrolling doesn't alter
				// the shared one; it scrolls fast in flight and slowly after.
				lr.material.mainTextureOffset = new Vector2(-Time.time * (_llegada < 0f ? 4f : 0.5f), 0f);
			}
		}

		private static Texture2D _tex;
		/// Textura de la cadena: un eslabón ovalado y una barra.
		private static Texture2D Eslabones()
		{
			// The texture is built once and cached for all chains.
			if (_tex != null) return _tex;
			var t = new Texture2D(64, 16, TextureFormat.RGBA32, false);
			t.wrapMode = TextureWrapMode.Repeat;
			_tex = t;
			for (int y = 0; y < 16; y++)
				for (int x = 0; x < 64; x++)
				{
					float a = 0f;
					// Row mapped to -1..1.
					float v = (y + 0.5f) / 16f * 2f - 1f;
					if (x < 32)
					{
						float u = (x + 0.5f) / 32f * 2f - 1f;
						// Left half: an elliptical ring whose alpha peaks at normalized radius
						// 0.78 and reaches zero 0.2 away.
						float d = Mathf.Sqrt(u * u / 0.9f + v * v / 0.75f);
						a = Mathf.Clamp01(1f - Mathf.Abs(d - 0.78f) / 0.2f);
					}
					else
					{
						// Right half: a horizontal bar, cut where |u| ≥ 0.85 and fading to zero at
						// |v| = 0.3.
						float u = Mathf.Abs((x - 32 + 0.5f) / 32f * 2f - 1f);
						a = u < 0.85f ? Mathf.Clamp01(1f - Mathf.Abs(v) / 0.3f) : 0f;
					}
					_tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
				}
			_tex.Apply();
			return _tex;
		}
	}

	/// Una jaula cilíndrica de anillos y barras alrededor del objetivo sellado.
	public class SelloVisual : MonoBehaviour
	{
		private static readonly Color Azul = new Color(0.35f, 0.7f, 1f);
		private Character _target;
		private Light _light;
		/// <summary>
		/// _until is the absolute expiry time and _born the creation time used for the grow-in.
		/// </summary>
		private float _until, _radius, _height, _born;
		private readonly System.Collections.Generic.List<LineRenderer> _rings = new System.Collections.Generic.List<LineRenderer>();
		private readonly System.Collections.Generic.List<LineRenderer> _bars = new System.Collections.Generic.List<LineRenderer>();

		public static void Attach(Character target, float seconds)
		{
			if (target == null || !MTMagiaPlugin.EfectosPropios.Value) return;
			GameObject go = new GameObject("MT_SelloJaula");
			var s = go.AddComponent<SelloVisual>();
			s._target = target;
			s._until = Time.time + seconds;
			s._born = Time.time;

			Collider c = target.GetComponentInChildren<Collider>();
			// Without a collider, a 1×2×1 size is assumed: radius max(1,1)·0.7 = 0.7 → clamped to
			// 0.8, height 2.2.
			Vector3 size = c != null ? c.bounds.size : new Vector3(1f, 2f, 1f);
			s._radius = Mathf.Clamp(Mathf.Max(size.x, size.z) * 0.7f, 0.8f, 4f);
			s._height = Mathf.Clamp(size.y * 1.1f, 1.2f, 6f);

			// Three 64-point looping rings and eight two-point bars; alturas in LateUpdate holds
			// exactly three ring heights.
			for (int i = 0; i < 3; i++) s._rings.Add(s.Line(64, 0.07f, true));
			for (int i = 0; i < 8; i++) s._bars.Add(s.Line(2, 0.04f, false));
			s._light = LucesMagicas.Registrar(new GameObject("Luz").AddComponent<Light>());
			s._light.transform.SetParent(go.transform, false);
			s._light.color = Azul;
			s._light.range = s._radius * 4f;
			s._light.intensity = 2f;
		}

		private LineRenderer Line(int points, float width, bool loop)
		{
			GameObject o = new GameObject("Linea");
			o.transform.SetParent(transform, false);
			LineRenderer lr = o.AddComponent<LineRenderer>();
			lr.useWorldSpace = true;
			lr.loop = loop;
			lr.positionCount = points;
			lr.material = Vfx.NewMaterial(Vfx.Tex("heal_streak"), Azul);
			lr.startColor = lr.endColor = Azul;
			lr.widthMultiplier = width;
			lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			lr.receiveShadows = false;
			return lr;
		}

		private void LateUpdate()
		{
			// Ends on target loss, death or expiry.
			if (_target == null || _target.IsDead() || Time.time > _until) { Destroy(gameObject); return; }
			Vector3 pos = _target.transform.position;
			transform.position = pos;
			_light.transform.position = pos + Vector3.up * _height * 0.5f;
			// Ramps 0→1 over 0.3 s, scaling radius and heights so the cage grows in.
			float born = Mathf.Clamp01((Time.time - _born) / 0.3f);
			float left = _until - Time.time;
			// In the last second it blinks, scaled by the time left: left = 0.5 at PingPong peak
			// gives 0.5.
			float alpha = left < 1f ? (Mathf.PingPong(Time.time * 6f, 1f) * 0.6f + 0.4f) * left : 1f;
			Color c = new Color(Azul.r, Azul.g, Azul.b, alpha);
			_light.intensity = 2f * alpha;
			float r = _radius * born;
			float[] alturas = { 0.05f, 0.5f, 0.95f };
			for (int i = 0; i < _rings.Count; i++)
			{
				LineRenderer lr = _rings[i];
				// Even rings turn at 60°/s, odd ones at -80°/s.
				float giro = Time.time * (i % 2 == 0 ? 60f : -80f) * Mathf.Deg2Rad;
				float y = _height * alturas[i] * born;
				for (int p = 0; p < lr.positionCount; p++)
				{
					float ang = giro + (p / (float)lr.positionCount) * Mathf.PI * 2f;
					// Adds a 6% eight-lobed wobble.
					float onda = r * (1f + 0.06f * Mathf.Sin(ang * 8f));
					lr.SetPosition(p, pos + new Vector3(Mathf.Cos(ang) * onda, y, Mathf.Sin(ang) * onda));
				}
				lr.startColor = lr.endColor = c;
			}
			float spin = Time.time * 25f * Mathf.Deg2Rad;
			for (int i = 0; i < _bars.Count; i++)
			{
				// Bars are evenly spaced and rotate at 25°/s.
				float ang = spin + (i / (float)_bars.Count) * Mathf.PI * 2f;
				Vector3 h = new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
				_bars[i].SetPosition(0, pos + h + Vector3.up * _height * 0.05f * born);
				_bars[i].SetPosition(1, pos + h + Vector3.up * _height * 0.95f * born);
				_bars[i].startColor = _bars[i].endColor = c;
			}
		}
	}

	/// Zonas lejanas al jugador donde lo destruido no deja botín.
	public class SinBotinLejano : MonoBehaviour
	{
		private const float Radio = 6f;
		private const float Duracion = 10f;
		private class Zona { public Vector3 Pos; public float Hasta; }
		private static readonly List<Zona> _zonas = new List<Zona>();
		/// <summary>
		/// Above zero while mob drop routines run; EnZona then reports no zone.
		/// </summary>
		internal static int BotinMob;

		public static void Marcar(Player p, Vector3 pos)
		{
			float quitar = MTMagiaPlugin.DistanciaSinBotin.Value;
			// Only points farther than the configured distance are marked; 0 or less disables
			// marking. With 30, the squared distance must exceed 900.
			if (p == null || quitar <= 0f || (pos - p.transform.position).sqrMagnitude <= quitar * quitar) return;
			_zonas.Add(new Zona { Pos = pos, Hasta = Time.time + Duracion });
		}

		internal static bool EnZona(Vector3 pos)
		{
			if (_zonas.Count == 0 || BotinMob > 0) return false;
			float t = Time.time;
			// Walks backwards so RemoveAt is safe; expired zones are pruned only here, and pruning
			// stops at the first hit.
			for (int i = _zonas.Count - 1; i >= 0; i--)
			{
				if (t >= _zonas[i].Hasta) _zonas.RemoveAt(i);
				else if ((pos - _zonas[i].Pos).sqrMagnitude <= Radio * Radio) return true;
			}
			return false;
		}

		private static readonly List<GameObject> _borrar = new List<GameObject>();
		/// <summary>
		/// Removal is deferred because callers run inside Awake.
		/// </summary>
		internal static void Borrar(GameObject go) { _borrar.Add(go); }
		private void Update()
		{
			BotinMinimo.Procesar();
			if (_borrar.Count == 0) return;
			for (int i = 0; i < _borrar.Count; i++)
			{
				GameObject go = _borrar[i];
				if (go == null) continue;
				ZNetView znv = go.GetComponent<ZNetView>();
				// Only the network owner destroys through ZNetScene; other entries are just
				// dropped.
				if (znv != null && znv.IsValid() && znv.IsOwner() && ZNetScene.instance != null)
					ZNetScene.instance.Destroy(go);
			}
			_borrar.Clear();
		}
	}

	/// El árbol no suelta troza — deja el sitio raso.
	[HarmonyPatch(typeof(TreeBase), "SpawnLog")]
	public static class SinBotinTroncoPatch
	{
		private static bool Prefix(TreeBase __instance)
		{
			// Returning false skips the original SpawnLog, so only the destroyed effect plays.
			if (!SinBotinLejano.EnZona(__instance.transform.position)) return true;
			__instance.m_destroyedEffect.Create(__instance.transform.position, __instance.transform.rotation, null, 1f);
			return false;
		}
	}

	/// Los trozos de tronco que aparecen en zona se deshacen.
	[HarmonyPatch(typeof(TreeLog), "Awake")]
	public static class SinBotinTrozosPatch
	{
		private static void Postfix(TreeLog __instance)
		{
			if (!SinBotinLejano.EnZona(__instance.transform.position)) return;
			__instance.m_destroyedEffect.Create(__instance.transform.position, __instance.transform.rotation, null, 1f);
			SinBotinLejano.Borrar(__instance.gameObject);
		}
	}

	/// Los objetos que caen en zona se borran.
	[HarmonyPatch(typeof(ItemDrop), "Awake")]
	public static class SinBotinObjetosPatch
	{
		private static void Postfix(ItemDrop __instance)
		{
			if (SinBotinLejano.EnZona(__instance.transform.position))
				SinBotinLejano.Borrar(__instance.gameObject);
		}
	}

	/// Mientras un mob suelta su botín, las zonas no cuentan.
	[HarmonyPatch(typeof(CharacterDrop), "DropItems")]
	public static class SinBotinMobPatch
	{
		/// <summary>
		/// Finalizer runs even if DropItems throws, keeping the counter balanced.
		/// </summary>
		private static void Prefix() { SinBotinLejano.BotinMob++; }
		private static void Finalizer() { SinBotinLejano.BotinMob--; }
	}

	/// El botín que suelta el Ragdoll tampoco cuenta.
	[HarmonyPatch(typeof(Ragdoll), "SpawnLoot")]
	public static class SinBotinMobRagdollPatch
	{
		private static void Prefix() { SinBotinLejano.BotinMob++; }
		private static void Finalizer() { SinBotinLejano.BotinMob--; }
	}
}
