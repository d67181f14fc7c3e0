/*
 * Gives dialogue-capable NPCs situational speech lines. Every three seconds it finds characters
 * that have a dialogue profile and keeps one Estado per character. Each frame it evaluates up to
 * three of them in turn; an evaluation marks which situations apply, picks one through
 * DialogosRules.Elegir, and queues the line with a reaction delay. Queued lines are broadcast by
 * routed RPC so every peer shows them over the NPC. Heal, consume, cast and death hooks only set
 * flags that the next evaluation reads, and RegistrarRpc must run once ZNet exists, because it
 * clears all static state and registers the receiver.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Core;
using PRIRONOR.Core.Npc;
using UnityEngine;
using HarmonyLib;
using I18n = PRIRONOR.Core.I18n;

namespace PRIRONOR.Dialogos
{
	/// <summary>
	/// Static collections hold all the dialogue state, so the instance only drives Update and the
	/// event subscriptions.
	/// </summary>
	public sealed class DirectorDialogos : MonoBehaviour
	{
		private const float RadioOyentes = 35f;   // alguien tiene que poder oirlo
		/// <summary>
		/// Seconds between Buscar passes that look for new speaking characters.
		/// </summary>
		private const float CadaBusqueda = 3f;
		/// <summary>
		/// Registered in RegistrarRpc and invoked in Enviar; both ends rely on this single name.
		/// </summary>
		private const string RpcDecir = "MT_DialogoDecir";

		/// <summary>
		/// Per-character state. The Prev* fields keep the value from the previous evaluation so
		/// Evaluar reacts only to changes, and the one-shot flags are written by event handlers and
		/// consumed at the start of Evaluar.
		/// </summary>
		private sealed class Estado
		{
			public Character C;
			public ZNetView Nview;
			public MonsterAI Ai;
			public CompaneroNpc Comp;
			public string Perfil;
			public float EvaluarEn;
			public float CombateDesde;
			public bool Iniciado;
			public bool PrevSiguiendo;
			public bool PrevCombate;
			public bool PrevNoche;
			public bool LiderMuertoDicho;
			public bool Duelo;
			public bool BajaAliada;
			public int PrevClima;
			public int MaxEnemigos;
			public Heightmap.Biome PrevBioma = Heightmap.Biome.None;
			public Heightmap.Biome BiomaNuevo = Heightmap.Biome.None;   // lo visto y aún
			public float BiomaNuevoDesde;                               //   sin confirmar
			public int JefeVisto;            // instancia del jefe que ya miró
			/// <summary>
			/// Set by AlCurar, AlConsumir and AlMorir between evaluations, then snapshotted and
			/// reset at the top of Evaluar.
			/// </summary>
			public bool Curo, Bebo, Baja, BajaLider;
			public string Lanzo;
			public bool JefeVencido;
			public string JefeVencidoNombre;
			public bool PrevDentro, PrevCama, PrevSentado;
			public bool CasiMuere, PeleaDigna;
			public bool PrevBarco, Zarpa;
			public int EquipoHash;
			public float EquipoEn;           // próxima mirada al equipo
			public Player Saludable;     // a quién saluda
			/// <summary>
			/// Both arrays are indexed by (int)Situacion. Activa is rebuilt on every evaluation,
			/// and ListoEn holds per-situation times that the code pulls earlier with Mathf.Min or
			/// clears to 0.
			/// </summary>
			public readonly bool[] Activa = new bool[DialogosRules.Total];
			public readonly float[] ListoEn = new float[DialogosRules.Total];
			/// <summary>
			/// Starting at -100 means the 2 s gap check in Responder never blocks a fresh NPC.
			/// </summary>
			public float UltimoDicho = -100f;
			public float FinCombateEn = -100f;  // para no contar uno seguido
			/// <summary>
			/// A negative value means the NPC is not currently counted as far from its leader (see
			/// VuelveDueno).
			/// </summary>
			public float LejosDesde = -1f;
			/// <summary>
			/// Lowest own health fraction seen in the current fight; reset to 1 when combat starts.
			/// </summary>
			public float VidaMinima = 1f;
			/// <summary>
			/// Player ID mapped to the time that player was last greeted; Neutral empties it once
			/// it holds more than 32 entries.
			/// </summary>
			public readonly Dictionary<long, float> Saludados = new Dictionary<long, float>();
		}

		/// <summary>
		/// Estados and Lista share the same Estado objects: the dictionary serves lookups by
		/// character from events, and the list serves the round-robin index.
		/// </summary>
		private static readonly Dictionary<Character, Estado> Estados = new Dictionary<Character, Estado>();
		private static readonly List<Estado> Lista = new List<Estado>();
		/// <summary>
		/// Characters already checked that have no profile, so Buscar skips them.
		/// </summary>
		private static readonly HashSet<Character> Mudos = new HashSet<Character>();
		private float _buscarEn;
		/// <summary>
		/// Round-robin cursor into Lista, advanced by Update.
		/// </summary>
		private int _turno;
		/// <summary>
		/// Keyed by the NPC's ZDO id: the time of its last evaluation near its leader. Because
		/// every such pass refreshes it, Reencuentro needs a gap of over 600 s away from the
		/// leader.
		/// </summary>
		private static readonly Dictionary<ZDOID, float> Reencuentros = new Dictionary<ZDOID, float>();
		/// <summary>
		/// Leader ID mapped to the last time any of that leader's companions spoke; Evaluar uses it
		/// to keep a group from talking over itself within 4 s.
		/// </summary>
		private static readonly Dictionary<long, float> UltimoGrupo = new Dictionary<long, float>();
		/// <summary>
		/// Hash of the status effect name, checked through SEMan to treat resting as sitting.
		/// </summary>
		private static readonly int Resting = "Resting".GetStableHashCode();

		/// <summary>
		/// The handlers are static and write into Estados, so they work for whichever character
		/// fires the event; OnDestroy removes the same three subscriptions.
		/// </summary>
		private void Awake()
		{
			PRIRONOR.Core.Npc.EventosNpc.AlCurar += AlCurar;
			PRIRONOR.Core.Npc.EventosNpc.AlConsumir += AlConsumir;
			PRIRONOR.Core.Npc.EventosNpc.AlLanzar += AlLanzar;
		}

		/// <summary>
		/// Answers a player's question right away and only on this client (SetNpcText, no RPC).
		/// "quien" and "zona" have their own answers, and any other topic gets the health and
		/// hunger answer. It also turns the NPC toward the player and plays an emote.
		/// </summary>
		internal static void Responder(Character npc, Player p, string tema)
		{
			ArquetipoConducta personalidad = PersonalidadNpc.De(npc);

			string gesto;
			string dicho;
			switch (tema)
			{
				case "quien":
					dicho = Quien(npc);
					// A Solemne personality challenges instead of flexing.
					gesto = personalidad != ArquetipoConducta.Solemne ? "flex" : "challenge";
					break;
				case "zona":
					dicho = Zona(npc);
					gesto = "point";
					break;
				default:
					dicho = ComoEsta(npc);
					bool herido = npc.GetHealthPercentage() < 0.4f;
					// Below 40% health a Solemne NPC makes no gesture and the others despair;
					// otherwise Solemne challenges and the rest give a thumbs up.
					gesto = personalidad == ArquetipoConducta.Solemne ? (herido ? null : "challenge")
							: herido ? "despair" : "thumbsup";
					break;
			}

			Chat.instance?.SetNpcText(npc.gameObject, Vector3.up * 2.2f,
				20f, 6f, npc.GetHoverName(), dicho, false);

			// Mira al que le pregunta.
			Vector3 hacia = p.transform.position - npc.transform.position;
			// Zeroing the height keeps the turn to yaw only, so the NPC does not tilt toward a
			// taller or lower player.
			hacia.y = 0f;
			// The look is skipped when the vector is almost zero (player on top of the NPC), while
			// swimming, or when danger lies within DistanciaMiedo.
			if (hacia.sqrMagnitude > 0.01f && !npc.IsSwimming() && !Presas.EnPeligro(npc, DistanciaMiedo))
				npc.SetLookDir(hacia.normalized, 0f);

			if (!string.IsNullOrEmpty(gesto) && !npc.InAttack() && npc.IsOnGround() && !Presas.EnPeligro(npc, 24f))
				npc.GetComponent<ZSyncAnimation>()?.SetTrigger(
					"emote_" + gesto);
		}

		/// <summary>
		/// The prefab name with "(Clone)" removed picks Orsted's fixed answer. With a FichaNpc
		/// whose Rol is 0 or more, the role key takes Rol as a suffix and Rango as argument, and a
		/// non-empty Nombre adds a name phrase in front. Otherwise the "MT_Guardia" prefix decides
		/// between the guard and generic answers.
		/// </summary>
		private static string Quien(Character npc)
		{
			string raiz = npc.gameObject.name.Replace("(Clone)", "").Trim();
			if (raiz == "MT_Orsted")
				return I18n.Tr.Get("dialogo_ask_who_orsted");

			FichaNpc ficha = npc.GetComponent<FichaNpc>();
			if (ficha != null && ficha.Rol >= 0)
			{
				string oficio = I18n.Tr.Get("dialogo_ask_who_rol_" + ficha.Rol, ficha.Rango);
				return string.IsNullOrEmpty(ficha.Nombre)
					? oficio
					: I18n.Tr.Get("dialogo_ask_who_name", ficha.Nombre) + " " + oficio;
			}

			return raiz.StartsWith("MT_Guardia")
				? I18n.Tr.Get("dialogo_ask_who_guard")
				: I18n.Tr.Get("dialogo_ask_who_generic");
		}

		/// <summary>
		/// Interiors always give the dungeon answer. Outdoors the biome enum name in lowercase
		/// builds the key, and GetOr falls back to the generic answer. Without a WorldGenerator the
		/// biome is None, so the key ends in "none".
		/// </summary>
		private static string Zona(Character npc)
		{
			if (npc.InInterior())
				return I18n.Tr.Get("dialogo_ask_area_dungeon");

			Heightmap.Biome bioma = WorldGenerator.instance != null
				? WorldGenerator.instance.GetBiome(npc.transform.position) : Heightmap.Biome.None;
			return I18n.Tr.GetOr("dialogo_ask_area_" + bioma.ToString().ToLowerInvariant(),
				I18n.Tr.Get("dialogo_ask_area_generic"));
		}

		/// <summary>
		/// Health above 0.75 reads high, above 0.4 mid, anything else low: 0.8 gives high, 0.5 mid,
		/// exactly 0.4 low. The hunger phrase is appended after a space only when the NPC has a
		/// HambreNpc.
		/// </summary>
		private static string ComoEsta(Character npc)
		{
			float salud = npc.GetHealthPercentage();
			string estado = I18n.Tr.Get(salud > 0.75f ? "dialogo_ask_how_hp_high"
				: salud > 0.4f ? "dialogo_ask_how_hp_mid" : "dialogo_ask_how_hp_low");

			HambreNpc hambre = npc.GetComponent<HambreNpc>();
			string tripa = hambre == null ? ""
				: " " + I18n.Tr.Get(hambre.TieneHambre ? "dialogo_ask_how_hungry" : "dialogo_ask_how_fed");

			return estado + tripa;
		}

		/// <summary>
		/// Tries the TemasRueda topics from a random start, wrapping round: with six topics and
		/// start 4 the order is 4, 5, 0, 1, 2, 3. The first line that Decir accepts ends the call.
		/// Unknown NPCs, or those with no line for any topic, show the "nothing" text locally for 3
		/// s.
		/// </summary>
		internal static void Charlar(Character npc, Player p)
		{
			if (Estados.TryGetValue(npc, out Estado e) && e.Perfil != null)
			{
				int inicio = UnityEngine.Random.Range(0, TemasRueda.Length);
				for (int i = 0; i < TemasRueda.Length; i++)
					if (Decir(e, TemasRueda[(inicio + i) % TemasRueda.Length],
						null, p.GetPlayerName(), Time.time, mezclar: true))
						return;
			}

			Chat.instance?.SetNpcText(npc.gameObject, Vector3.up * 2.2f, 20f, 3f,
				npc.GetHoverName(), I18n.Tr.Get("dialogo_talk_nothing"), false);
		}

		private void OnDestroy()
		{
			PRIRONOR.Core.Npc.EventosNpc.AlCurar -= AlCurar;
			PRIRONOR.Core.Npc.EventosNpc.AlConsumir -= AlConsumir;
			PRIRONOR.Core.Npc.EventosNpc.AlLanzar -= AlLanzar;
		}

		/// <summary>
		/// Setting EvaluarEn to 0 makes the next round-robin visit evaluate this NPC at once
		/// instead of waiting for its jittered slot.
		/// </summary>
		private static void AlLanzar(Character quien, string nombreToken)
		{
			if (Estados.TryGetValue(quien, out Estado e))
			{
				e.Lanzo = nombreToken;
				e.EvaluarEn = 0f;
			}
		}

		/// <summary>
		/// Healing oneself is ignored. When the healed one is the companion's own leader and this
		/// peer owns the NPC, the persistent Salvo counter in its memory grows by one.
		/// </summary>
		private static void AlCurar(Character quien, Character objetivo)
		{
			if (quien == objetivo || !Estados.TryGetValue(quien, out Estado e))
				return;
			e.Curo = true;
			e.EvaluarEn = 0f;

			if (objetivo is Player pr && e.Comp != null && e.Comp.LiderId == pr.GetPlayerID()
				&& e.Nview != null && e.Nview.IsValid() && e.Nview.IsOwner())
			{
				MemoriaCompanero m = MemoriaCompanero.De(e.Nview, e.Comp.LiderId);
				m?.SumarSalvo();
			}
		}

		/// <summary>
		/// Only the fact of consuming matters; the item name is not used.
		/// </summary>
		private static void AlConsumir(Character quien, string objeto)
		{
			if (Estados.TryGetValue(quien, out Estado e))
			{
				e.Bebo = true;
				e.EvaluarEn = 0f;
			}
		}

		/// <summary>
		/// Also reused in AlMorir as the metre radius for crediting a boss kill.
		/// </summary>
		private const float VidaEnemigoDigno = 60f;

		/// <summary>
		/// Worthy means a boss, a level above 1, or max health of at least 60. Null is never
		/// worthy, which matters because the combat target is often null.
		/// </summary>
		private static bool Digno(Character c)
		{
			return c != null && (c.IsBoss() || c.GetLevel() > 1 || c.GetMaxHealth() >= VidaEnemigoDigno);
		}

		/// <summary>
		/// Called from the OnDeath prefix, so the dying character is still in the scene. There are
		/// three exclusive branches: a dead player, a dead player-faction character or companion,
		/// or a worthy enemy.
		/// </summary>
		internal static void AlMorir(Character muerto)
		{
			if (muerto is Player liderCaido)
			{
				for (int i = 0; i < Lista.Count; i++)
				{
					Estado e = Lista[i];
					if (e.C == null || e.Comp == null || e.Comp.LiderId != liderCaido.GetPlayerID()) continue;
					if (e.Nview == null || !e.Nview.IsValid() || !e.Nview.IsOwner()) continue;
					// Los que iban juntos. Uno que andaba lejos no se habría dado cuenta.
					if ((e.C.transform.position - liderCaido.transform.position).sqrMagnitude > 3600f) continue;

					e.Duelo = true;
					// Saving the flag on the ZDO keeps the mourning across ownership changes; the
					// next evaluation near the living leader reads it back to say VuelveLider with
					// the "muerte" nuance.
					e.Nview.GetZDO().Set("mt_dialogo_lider_caido", true);

					e.ListoEn[(int)Situacion.LiderMuerto] = 0f;
					// Speaks straight through Decir instead of waiting for Evaluar;
					// LiderMuertoDicho then stops Evaluar from activating LiderMuerto again while
					// the leader stays dead.
					Decir(e, Situacion.LiderMuerto, null, liderCaido.GetPlayerName(), Time.time);
					e.LiderMuertoDicho = true;
				}

				return;
			}

			if (muerto.m_faction == Character.Faction.Players ||
				muerto.GetComponent<CompaneroNpc>() != null)
			{
				// A 40 m radius, compared squared (1600) against sqrMagnitude.
				const float Tajo = 40f;   // y si lo ve de lejos, no se entera
				const float Lejos = Tajo * Tajo;
				string caido = muerto.GetHoverName();
				float t = Time.time;
				bool dicho = false;

				HitData ultimo = Campos.UltimoGolpe(muerto);
				Character quien = ultimo?.GetAttacker();

				for (int i = 0; i < Lista.Count; i++)
				{
					Estado e = Lista[i];
					if (e.C == null || e.C == muerto || e.C.IsDead()) continue;
					if ((e.C.transform.position - muerto.transform.position).sqrMagnitude > Lejos)
						continue;

					// Every nearby listener, owned or not, records the loss and the killer in its
					// emotional memory, adding the component if missing. Only the first owned NPC
					// that actually finds a line speaks.
					e.BajaAliada = true;
					(e.C.GetComponent<PRIRONOR.Core.Npc.MemoriaEmocionalNpc>()
						?? e.C.gameObject.AddComponent<PRIRONOR.Core.Npc.MemoriaEmocionalNpc>())
						  .RegistrarBajaAliada(muerto, quien);

					if (dicho || e.Nview == null || !e.Nview.IsValid() || !e.Nview.IsOwner())
						continue;
					e.ListoEn[(int)Situacion.AliadoMuerto] = 0f;
					if (Decir(e, Situacion.AliadoMuerto, null, caido, t))
						dicho = true;
				}
				return;
			}

			if (!Digno(muerto))
				return;

			// Companions following a leader who stood within 60 m of the dead boss get JefeVencido
			// for their next evaluation.
			if (muerto.IsBoss())
				for (int i = 0; i < Lista.Count; i++)
				{
					Estado e = Lista[i];
					Player dueno = e.Comp != null && e.Comp.Siguiendo ? e.Comp.Lider : null;
					if (dueno == null) continue;
					float d = Vector3.Distance(dueno.transform.position, muerto.transform.position);
					if (d > VidaEnemigoDigno) continue;

					e.JefeVencido = true;
					e.JefeVencidoNombre = muerto.m_name;
				}

			HitData golpe = Campos.UltimoGolpe(muerto);
			Character asesino = golpe?.GetAttacker();
			if (asesino == null)
				return;

			// A tracked NPC that killed it only gets its own Baja flag; the leader bonus below is
			// not checked.
			if (Estados.TryGetValue(asesino, out Estado propio))
			{
				propio.Baja = true;
				return;
			}

			if (!(asesino is Player jugador))
				return;
			// Player kills count only for bosses or level 2 and up, a stricter test than Digno,
			// since high max health alone is not enough.
			if (!muerto.IsBoss() && muerto.GetLevel() <= 1)
				return;

			long idLider = jugador.GetPlayerID();
			for (int i = 0; i < Lista.Count; i++)
				if (Lista[i].Comp != null && Lista[i].Comp.LiderId == idLider && Lista[i].Comp.Siguiendo)
					Lista[i].BajaLider = true;
		}

		/// <summary>
		/// Does nothing while disabled or without a local player or ZNet. Each frame it searches if
		/// due, fires due replies, releases queued lines, then evaluates.
		/// </summary>
		private void Update()
		{
			if (!MTDialogosPlugin.Activo.Value || Player.m_localPlayer == null || ZNet.instance == null)
				return;

			float t = Time.time;

			if (t >= _buscarEn)
			{
				_buscarEn = t + CadaBusqueda;
				Buscar();
			}

			Responder(t);
			Soltar(t);

			if (Lista.Count == 0) return;

			// At most three NPCs are visited per frame, and a skipped visit still uses a slot. The
			// 0.9–1.1 s jitter spreads evaluations so NPCs evaluated together drift apart over
			// time.
			int maxTic = Lista.Count < 3 ? Lista.Count : 3;
			for (int k = 0; k < maxTic; k++)
			{
				_turno = (_turno + 1) % Lista.Count;
				Estado e = Lista[_turno];
				if (t < e.EvaluarEn) continue;
				e.EvaluarEn = t + 0.9f + UnityEngine.Random.value * 0.2f;
				Evaluar(e, t);
			}
		}

		/// <summary>
		/// First drops entries whose character was destroyed, then registers each character not yet
		/// known and not in Mudos.
		/// </summary>
		private static void Buscar()
		{
			for (int i = Lista.Count - 1; i >= 0; i--)
				if (Lista[i].C == null) { Estados.Remove(Lista[i].C); Lista.RemoveAt(i); }

			// Once more than 512 entries build up the set is emptied, so those characters get
			// checked once more instead of the set growing without end.
			if (Mudos.Count > 512) Mudos.Clear();
			// Ya he mirado a estos y no son NPCs. Sin esto, cada 3 s se recorría toda
			// la lista de personajes para no encontrar nada nuevo.
			Mudos.RemoveWhere(c => c == null);

			List<Character> todos = Character.GetAllCharacters();
			for (int i = 0; i < todos.Count; i++)
			{
				Character c = todos[i];
				if (c == null || Estados.ContainsKey(c) || Mudos.Contains(c)) continue;

				string perfil = PerfilesDialogo.De(c);
				if (perfil == null)
				{
					Mudos.Add(c);
					continue;
				}

				Estado e = new Estado
				{
					C = c,
					Perfil = perfil,
					Nview = c.GetComponent<ZNetView>(),
					Ai = c.GetComponent<MonsterAI>(),
					Comp = c.GetComponent<CompaneroNpc>(),
					EvaluarEn = Time.time + 1f + UnityEngine.Random.value
				};
				Estados[c] = e;
				Lista.Add(e);
			}
		}

		/// <summary>
		/// Used to find Orsted NPCs and to keep Orsted from reacting to himself.
		/// </summary>
		private const string PerfilOrsted = "orsted";
		private const float DistanciaMiedo = 18f;

		/// <summary>
		/// True when any living Orsted stands within 18 m, compared squared (324).
		/// </summary>
		private static bool OrstedCerca(Character c)
		{
			for (int i = 0; i < Lista.Count; i++)
			{
				Estado e = Lista[i];
				if (e.Perfil != PerfilOrsted || e.C == null || e.C.IsDead()) continue;
				if ((e.C.transform.position - c.transform.position).sqrMagnitude
					< DistanciaMiedo * DistanciaMiedo)
					return true;
			}

			return false;
		}

		private static void Activar(Estado e, Situacion s) => e.Activa[(int)s] = true;
		private static void Quitar(Estado e, Situacion s) => e.Activa[(int)s] = false;
		/// <summary>
		/// Rebuilds the set of active situations from current world state and edges against the
		/// Prev* fields, filters it by group and menu rules, lets DialogosRules.Elegir pick one,
		/// fills in the argument and nuance, and after a successful Decir updates the memory and
		/// state tied to that situation.
		/// </summary>
		private static void Evaluar(Estado e, float t)
		{
			Character c = e.C;
			// The flags are taken and cleared before the early returns, so an event that happens
			// while this peer is not the owner, or while nobody is near, is dropped rather than
			// said late.
			bool curo = e.Curo, bebo = e.Bebo, baja = e.Baja, bajaLider = e.BajaLider;
			bool jefeVencido = e.JefeVencido;
			string lanzo = e.Lanzo;
			e.Lanzo = null;
			e.Curo = e.Bebo = e.Baja = e.BajaLider = e.JefeVencido = false;

			// Only the ZDO owner evaluates, so each NPC speaks from a single peer.
			if (c == null || c.IsDead() || e.Nview == null || !e.Nview.IsValid() || !e.Nview.IsOwner())
				return;

			Player hablaPlayer = Player.m_localPlayer;
			// While hostile to the local player Iniciado resets, so becoming friendly again starts
			// with a silent priming pass.
			if (BaseAI.IsEnemy(hablaPlayer, c))
			{
				e.Iniciado = false;
				return;
			}
			if (!HayOyentes(c.transform.position)) return;

			for (int i = 0; i < e.Activa.Length; i++)
				e.Activa[i] = false;

			string jefeNombre = ""; string bioma = null;
			string recMatiz = null; string recArg = "";
			e.Saludable = null;

			CompaneroNpc comp = e.Comp;
			bool sigue = comp != null && comp.Siguiendo;
			Player lider = sigue ? comp.Lider : null;

			Character target = e.Ai != null ? e.Ai.GetTargetCreature() : null;
			bool combate = target != null || c.InAttack() || Presas.EnPeligro(c, 20f);
			bool jefe = target != null && target.IsBoss();
			bool bajoTierra = c.InInterior();
			MemoriaCompanero memoria = comp != null && comp.LiderId != 0 ? MemoriaCompanero.De(e.Nview, comp.LiderId) : null;
			int confianza = memoria != null ? memoria.Confianza : 0;

			// Seguir and Esperar fire on changes of the following state. Esperar needs a known
			// leader, so a companion that never had one stays quiet.
			if (comp != null && e.Iniciado)
			{
				if (sigue && !e.PrevSiguiendo) Activar(e, Situacion.Seguir);
				else if (!sigue && e.PrevSiguiendo && comp.LiderId != 0) Activar(e, Situacion.Esperar);
			}
			e.PrevSiguiendo = sigue;

			float vidaPropia = c.GetHealthPercentage();
			if (combate && vidaPropia < 0.3f) Activar(e, Situacion.Ayuda);

			if (curo) Activar(e, Situacion.Curo);
			if (lanzo != null) Activar(e, Situacion.Lanzo);
			if (bebo) Activar(e, Situacion.Bebo);

			int enemigosAhora = combate ? Enemigos(c, 15f) : 0;

			bool finCombate = false;
			// On combat start the fight trackers reset. Combate is announced only if the last
			// fight ended more than 15 s ago and the target is worthy or two or more enemies are
			// within 15 m.
			if (combate && !e.PrevCombate)
			{
				e.CombateDesde = t;
				e.MaxEnemigos = 0;
				e.VidaMinima = 1f;
				e.CasiMuere = false;
				e.BajaAliada = false;
				e.PeleaDigna = Digno(target) || enemigosAhora >= 2;
				if (t - e.FinCombateEn > 15f && (Digno(target) || enemigosAhora >= 2))
					Activar(e, Situacion.Combate);
			}
			if (combate)
			{
				if (enemigosAhora > e.MaxEnemigos) e.MaxEnemigos = enemigosAhora;
				if (vidaPropia < e.VidaMinima) e.VidaMinima = vidaPropia;
				if (Digno(target)) e.PeleaDigna = true;
				if (lider != null && !lider.IsDead() && lider.GetHealthPercentage() < 0.15f) e.CasiMuere = true;
				if (baja && enemigosAhora >= 1) Activar(e, Situacion.Baja);
			}
			if (!combate && e.PrevCombate)
			{
				e.FinCombateEn = t;
				finCombate = true;
			}
			e.PrevCombate = combate;
			// Without a leader the end-of-fight summary is judged as if the leader were at full
			// health.
			if (finCombate && lider == null)
				Final(e, t, 1f);

			if (bajaLider) Activar(e, Situacion.BajaLider);

			// The boss's instance ID is stored, so each boss instance is announced once even if
			// targeting flickers.
			if (jefe && target.GetInstanceID() != e.JefeVisto)
			{
				e.JefeVisto = target.GetInstanceID();
				Activar(e, Situacion.Jefe);
				jefeNombre = target.m_name;
			}

			if (enemigosAhora >= 5) Activar(e, Situacion.Muchos);
			if (e.Perfil != PerfilOrsted && OrstedCerca(c)) Activar(e, Situacion.Orsted);

			// Leader-related situations need the leader within 30 m.
			if (lider != null && Vector3.Distance(lider.transform.position, c.transform.position) < 30f)
			{
				if (lider.IsDead())
				{
					if (!e.LiderMuertoDicho) Activar(e, Situacion.LiderMuerto);
				}
				else
				{
					e.LiderMuertoDicho = false;
					// Rereads the mourning flag saved by AlMorir, which may have been set by
					// another owner.
					e.Duelo = e.Nview.GetZDO().GetBool("mt_dialogo_lider_caido");
					if (e.Duelo) Activar(e, Situacion.VuelveLider);

					float vidaLider = lider.GetHealthPercentage();
					// Huir needs the leader below 25% in combat and facing three or more enemies
					// or a boss; LiderHerido only needs below 35%.
					if (combate && vidaLider < 0.25f && (enemigosAhora >= 3 || jefe))
						Activar(e, Situacion.Huir);
					if (combate && vidaLider < 0.35f)
						Activar(e, Situacion.LiderHerido);

					if (finCombate)
					{
						Final(e, t, vidaLider);
						if (memoria != null && e.PeleaDigna) memoria.SumarCombate();
						if (memoria != null && e.CasiMuere) memoria.SumarCasi();
					}
					if (jefeVencido && e.JefeVencidoNombre != null) { Activar(e, Situacion.JefeVencido); memoria?.Jefe(e.JefeVencidoNombre); }

					bool dentroAhora = lider.InInterior();
					if (e.Iniciado && dentroAhora && !e.PrevDentro) Activar(e, Situacion.Mazmorra);
					e.PrevDentro = dentroAhora;
					bool camaAhora = lider.InBed();
					if (e.Iniciado && camaAhora && !e.PrevCama) Activar(e, Situacion.Dormir);
					e.PrevCama = camaAhora;

					if (!combate)
					{
						if (lider.GetStaminaPercentage() < 0.1f && !lider.IsSwimming()) Activar(e, Situacion.Cansado);
						if (lider.IsEncumbered()) Activar(e, Situacion.Cargado);
						if (lider.IsSwimming()) Activar(e, Situacion.Nadando);

						Navegar(e, lider, t);

						SEMan semanLider = lider.GetSEMan();
						// The Resting status effect counts as sitting, as at a fire.
						bool sentadoAhora = lider.IsSitting() || (semanLider != null && semanLider.HaveStatusEffect(Resting));
						// When the leader sits down, Broma becomes ready now, Hoguera in 12 s,
						// Recuerdo in 25 s and Anecdota in 40 s. While the leader stays seated the
						// chat topics are kept at most 45 s away. Mathf.Min only ever brings times
						// forward.
						if (sentadoAhora && !e.PrevSentado)
						{
							e.ListoEn[(int)Situacion.Broma] = Mathf.Min(e.ListoEn[(int)Situacion.Broma], t);
							e.ListoEn[(int)Situacion.Hoguera] = Mathf.Min(e.ListoEn[(int)Situacion.Hoguera], t + 12f);
							e.ListoEn[(int)Situacion.Recuerdo] = Mathf.Min(e.ListoEn[(int)Situacion.Recuerdo], t + 25f);
							e.ListoEn[(int)Situacion.Anecdota] = Mathf.Min(e.ListoEn[(int)Situacion.Anecdota], t + 40f);
						}
						else if (sentadoAhora) foreach (Situacion s in Charla) e.ListoEn[(int)s] = Mathf.Min(e.ListoEn[(int)s], t + 45f);
						e.PrevSentado = sentadoAhora;
						if (sentadoAhora) Activar(e, Situacion.Hoguera);

						Activar(e, Situacion.Broma);
						Activar(e, Situacion.Anecdota);
						if (lider == hablaPlayer && hablaPlayer.InPlaceMode()) Activar(e, Situacion.Construir);

						// Armour is hashed every 5 s. EquipoNuevo needs a previous non-zero hash,
						// so the first reading and taking everything off stay silent.
						if (t >= e.EquipoEn)
						{
							e.EquipoEn = t + 5f;
							int equipo = Equipo(lider);
							if (e.Iniciado && e.EquipoHash != 0 && equipo != 0 && equipo != e.EquipoHash)
								Activar(e, Situacion.EquipoNuevo);
							e.EquipoHash = equipo;
						}

						if (memoria != null)
						{
							// Confianza fires when the current score exceeds the last level
							// spoken; Confio stores that level only after the line is actually
							// said.
							if (confianza > memoria.ConfianzaDicha) Activar(e, Situacion.Confianza);
							// A memory nuance is drawn only when Recuerdo is ready, and Recuerdo
							// activates only if Recordar found something to recall.
							if (t >= e.ListoEn[(int)Situacion.Recuerdo])
								Recordar(memoria, out recMatiz, out recArg);
							if (recMatiz != null) Activar(e, Situacion.Recuerdo);
						}
					}

					if (!bajoTierra && !lider.InInterior())
						bioma = Bioma(e, lider, t);

					ZDOID idZd = e.Nview.GetZDO().m_uid;
					if (!Reencuentros.TryGetValue(idZd, out float redux) || t - redux > 600f)
						Activar(e, Situacion.Reencuentro);
					Reencuentros[idZd] = t;
				}
			}
			else if (!combate)
			{
				// Away from any leader and out of combat. VuelveDueno tracks an unfollowing
				// companion's separation, and Neutral handles greetings and ambience with nearby
				// players.
				if (comp != null && !sigue && comp.LiderId != 0) VuelveDueno(e, comp, t);
				Neutral(e, t);
				// A greeting whose wait has not passed is withdrawn and its target cleared, so
				// neither the actor choice nor Mirar uses that player.
				if (e.Activa[(int)Situacion.Saludo] && t < e.ListoEn[(int)Situacion.Saludo]) { Quitar(e, Situacion.Saludo); e.Saludable = null; }
				if (e.Saludable != null && jefeNombre.Length == 0) jefeNombre = e.Saludable.GetPlayerName();
			}

			if (!bajoTierra)
			{
				if (lider == null || !lider.InInterior())
				{
					bool noche = EnvMan.instance != null && EnvMan.IsNight();
					// Night and weather changes are spoken only outdoors, and only after the first
					// pass has recorded the previous values.
					if (e.Iniciado && noche && !e.PrevNoche) Activar(e, Situacion.Noche);
					e.PrevNoche = noche;

					int climaAhora = Clima();
					// Clima returns 2 for freezing and 1 for wet; a change to clear sky (0) says
					// nothing.
					if (e.Iniciado && climaAhora != e.PrevClima && climaAhora != 0)
						Activar(e, climaAhora == 2 ? Situacion.Nieve : Situacion.Lluvia);
					e.PrevClima = climaAhora;
				}
			}

			// The first pass only primes the Prev* values. Everything it activated is discarded
			// except Ronda's flag.
			if (!e.Iniciado)
			{
				bool pulsoFresco = e.Activa[(int)Situacion.Ronda];
				for (int i = 0; i < e.Activa.Length; i++)
					e.Activa[i] = false;
				e.Activa[(int)Situacion.Ronda] = pulsoFresco;
				e.Iniciado = true;
			}

			// If another companion of the same leader spoke less than 4 s ago, only priority 85
			// and above may speak.
			long idGrupo = comp != null ? comp.LiderId : 0L;
			if (idGrupo != 0 && UltimoGrupo.TryGetValue(idGrupo, out float ultimoGrupo) && t - ultimoGrupo < 4f)
				for (int i = 0; i < e.Activa.Length; i++)
					if (DialogosRules.Defs[i].Prioridad < 85) e.Activa[i] = false;

			// The addressed player is the leader, else the greeted player, else the absent leader.
			Player actor = lider != null ? lider : (e.Saludable != null ? e.Saludable : comp != null && comp.LiderId != 0 ? comp.Lider : null);
			// While the local player is in a menu, map, console or chat, only priority 70 and
			// above gets through.
			if (actor == hablaPlayer && Ocupado())
				for (int i = 0; i < e.Activa.Length; i++)
					if (DialogosRules.Defs[i].Prioridad < 70) e.Activa[i] = false;

			// Returns the chosen situation index, or a negative value when none qualifies.
			int eleccion = DialogosRules.Elegir(e.Activa, e.ListoEn, t, e.UltimoDicho,
				_ultimoGlobal, combate, MTDialogosPlugin.Charla.Value, Azar);
			if (eleccion < 0) return;

			Situacion sit = (Situacion)eleccion;
			string matiz = null;
			bool mezclar = false;
			string nombre = actor != null ? actor.GetPlayerName() : "";
			// jefeNombre becomes the line's argument. For Bioma it is "$biome_<name>", which
			// Recibir localises because it starts with "$".
			switch (sit)
			{
				case Situacion.JefeVencido: jefeNombre = e.JefeVencidoNombre ?? ""; break;
				case Situacion.Lanzo: jefeNombre = lanzo ?? ""; break;
				case Situacion.Bioma: matiz = bioma; jefeNombre = bioma != null ? ("$biome_" + bioma) : ""; break;
				case Situacion.Recuerdo: matiz = recMatiz; jefeNombre = recArg; break;
				case Situacion.Confianza: matiz = "nivel" + confianza.ToString(CultureInfo.InvariantCulture); jefeNombre = nombre; break;
				case Situacion.Saludo: if (EnvMan.instance != null && EnvMan.IsNight()) matiz = "noche"; break;
				case Situacion.Barco: matiz = DialogosRules.MatizBarco(e.Zarpa, c.IsSwimming(), EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f); jefeNombre = nombre; break;
				case Situacion.Seguir: case Situacion.Reencuentro: case Situacion.Hoguera:
					if (confianza >= 2) { matiz = "amigo"; mezclar = true; }
					jefeNombre = nombre; break;
				case Situacion.VuelveLider:
					if (e.Duelo) matiz = "muerte";
					else if (confianza >= 2) { matiz = "amigo"; mezclar = true; }
					jefeNombre = nombre; break;
				case Situacion.FinDuro: if (e.BajaAliada) { matiz = "luto"; e.BajaAliada = false; } jefeNombre = nombre; break;
				case Situacion.Jefe: break;
				default: jefeNombre = nombre; break;
			}

			if (!Decir(e, sit, matiz, jefeNombre, t, mezclar)) return;   // solo la que se dijo marca el latido

			if (sit == Situacion.Confianza) memoria?.Confio(confianza);
			if (sit == Situacion.LiderMuerto) e.LiderMuertoDicho = true;
			if (sit == Situacion.VuelveLider && e.Duelo) { e.Duelo = false; e.Nview.GetZDO().Set("mt_dialogo_lider_caido", false); }

			// Only a spoken biome line makes the new biome the accepted one.
			if (sit == Situacion.Bioma) e.PrevBioma = e.BiomaNuevo;
			if (sit == Situacion.Barco) e.Zarpa = false;

			if (sit == Situacion.Saludo && e.Saludable != null) e.Saludados[e.Saludable.GetPlayerID()] = t;
			if (sit == Situacion.Broma) PedirRespuesta(e, t);
			if (sit == Situacion.JefeVencido) e.JefeVencidoNombre = null;

			Mirar(e, sit, lider);
		}

		/// <summary>
		/// Checks run in order: an ally loss gives FinDuro; a leader below half gives FinHerido;
		/// low own health, over 45 s or four or more enemies gives FinDuro; a short, easy fight
		/// gives FinCombate. Example: 50 s at 0.9 health gives FinDuro, and 20 s, two enemies, 0.8
		/// own and 0.9 leader gives FinCombate. A 35 s fight with 0.6 minimum health matches none,
		/// so nothing is said.
		/// </summary>
		private static void Final(Estado e, float t, float vidaLider)
		{
			float duracion = t - e.CombateDesde;

			if (e.BajaAliada) Activar(e, Situacion.FinDuro);
			else if (vidaLider < 0.5f) Activar(e, Situacion.FinHerido);
			else if (e.VidaMinima < 0.5f || duracion > 45f || e.MaxEnemigos >= 4) Activar(e, Situacion.FinDuro);
			else if (duracion < 30f && e.MaxEnemigos <= 2 && e.VidaMinima > 0.7f && vidaLider > 0.7f)
				Activar(e, Situacion.FinCombate);
		}

		/// <summary>
		/// Debounces biome changes. The first reading is stored silently, a new biome starts a 5 s
		/// timer, returning to the old one cancels it, and only a biome held for 5 s activates
		/// Bioma and returns its lowercase name.
		/// </summary>
		private static string Bioma(Estado e, Player lider, float t)
		{
			Heightmap.Biome ahora = lider.GetCurrentBiome();
			if (ahora == Heightmap.Biome.None) return null;

			if (e.PrevBioma == Heightmap.Biome.None || !e.Iniciado)
			{
				e.PrevBioma = ahora;
				return null;
			}
			if (ahora == e.PrevBioma)
			{
				e.BiomaNuevo = Heightmap.Biome.None;
				return null;
			}
			if (ahora != e.BiomaNuevo)
			{
				e.BiomaNuevo = ahora;
				e.BiomaNuevoDesde = t;
				return null;
			}
			if (t - e.BiomaNuevoDesde < 5f) return null;

			Activar(e, Situacion.Bioma);

			// If Bioma is not ready yet the new biome is accepted silently, so it is not announced
			// long after arriving.
			if (t < e.ListoEn[(int)Situacion.Bioma]) e.PrevBioma = ahora;

			return ahora.ToString().ToLowerInvariant();
		}

		// 2 nieve, 1 lluvia, 0 cielo despejado. Sin entorno, no hay tiempo que mirar.
		private static int Clima()
		{
			EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
			if (env == null) return 0;
			if (env.m_isFreezing) return 2;
			return env.m_isWet ? 1 : 0;
		}

		/// <summary>
		/// Beyond 25 m starts the away timer. Coming back within 6 m after more than 60 s activates
		/// VuelveLider, and any return within 6 m clears the timer. Between 6 and 25 m nothing
		/// changes. A missing leader counts as 999 m away.
		/// </summary>
		private static void VuelveDueno(Estado e, CompaneroNpc comp, float t)
		{
			Player lider = comp.Lider;
			float d = lider != null ? Vector3.Distance(lider.transform.position, e.C.transform.position) : 999f;

			if (d > 25f) { if (e.LejosDesde < 0f) e.LejosDesde = t; }
			else if (d < 6f && e.LejosDesde >= 0f)
			{
				if (t - e.LejosDesde > 60f) Activar(e, Situacion.VuelveLider);
				e.LejosDesde = -1f;
			}
		}

		/// <summary>
		/// Only living players within 8 m count. One below 30% health activates HeridoAjeno. The
		/// first one within 5 m who was not greeted in the last 300 s becomes the greeting target,
		/// and any nearby player activates Ambiente.
		/// </summary>
		private static void Neutral(Estado e, float t)
		{
			Vector3 yo = e.C.transform.position;
			List<Player> ps = Player.GetAllPlayers();
			bool hayGente = false;
			for (int i = 0; i < ps.Count; i++)
			{
				Player p = ps[i];
				if (p == null || p.IsDead()) continue;
				float d = Vector3.Distance(p.transform.position, yo);
				if (d > 8f) continue;
				hayGente = true;

				if (p.GetHealthPercentage() < 0.3f) Activar(e, Situacion.HeridoAjeno);
				if (d < 5f && e.Saludable == null && (!e.Saludados.TryGetValue(p.GetPlayerID(), out float ya) || t - ya > 300f))
				{ e.Saludable = p; Activar(e, Situacion.Saludo); }
			}
			if (hayGente) Activar(e, Situacion.Ambiente);
			if (e.Saludados.Count > 32) e.Saludados.Clear();
		}

		/// <summary>
		/// Boarding a ship sets Zarpa and makes Barco ready within 3 s; stepping off clears Zarpa
		/// so the next boarding counts as setting sail again.
		/// </summary>
		private static void Navegar(Estado e, Player lider, float t)
		{
			bool barco = lider.IsAttachedToShip() || lider.GetStandingOnShip() != null;
			if (barco && !e.PrevBarco) { e.Zarpa = true; e.ListoEn[(int)Situacion.Barco] = Mathf.Min(e.ListoEn[(int)Situacion.Barco], t + 3f); }
			if (!barco) e.Zarpa = false;
			e.PrevBarco = barco;
			if (barco) Activar(e, Situacion.Barco);
		}

		/// <summary>
		/// Turns the speaker toward its addressee only when calm: not swimming, fighting,
		/// threatened, casting, or within 8 s of a fight ending. Weather, night and biome lines are
		/// not directed at anyone, and targets beyond 15 m (225 squared) are ignored.
		/// </summary>
		private static void Mirar(Estado e, Situacion s, Player lider)
		{
			if (e.C.IsSwimming() || e.PrevCombate ||
				s == Situacion.Lanzo || e.C.InAttack() || e.Ai != null && e.Ai.GetTargetCreature() != null ||
				Presas.EnPeligro(e.C, 20f) || Time.time - e.FinCombateEn < 8f) return;

			Player objetivo = e.Saludable != null ? e.Saludable : lider;
			if (objetivo == null && e.Comp != null && e.Comp.LiderId != 0) objetivo = e.Comp.Lider;
			if (objetivo == null || s == Situacion.Noche || s == Situacion.Lluvia || s == Situacion.Nieve || s == Situacion.Bioma) return;

			Vector3 dir = objetivo.transform.position - e.C.transform.position;
			dir.y = 0f;
			if (dir.sqrMagnitude > 0.01f && dir.sqrMagnitude < 225f)
				e.C.SetLookDir(dir.normalized, 0f);
		}

		/// <summary>
		/// Any player within 35 m counts, whatever its state.
		/// </summary>
		private static bool HayOyentes(Vector3 pos)
		{
			List<Player> ps = Player.GetAllPlayers();
			for (int i = 0; i < ps.Count; i++)
				if (ps[i] != null && Vector3.Distance(ps[i].transform.position, pos) < RadioOyentes)
					return true;
			return false;
		}

		/// <summary>
		/// Counts living characters within the radius that BaseAI.IsEnemy reports as hostile to c.
		/// </summary>
		private static int Enemigos(Character c, float radio)
		{
			int n = 0;
			Vector3 centro = c.transform.position;
			List<Character> todos = Character.GetAllCharacters();
			for (int i = 0; i < todos.Count; i++)
			{
				Character o = todos[i];
				if (o == null || o == c || o.IsDead()) continue;
				if (Vector3.Distance(o.transform.position, centro) > radio) continue;
				if (!BaseAI.IsEnemy(c, o)) continue;
				n++;
			}
			return n;
		}

		/// <summary>
		/// Returns false when the profile has no line for the situation. Otherwise it stamps the
		/// speaker's, the group's and, below priority 70, the global last-spoken time, then queues
		/// the line with a reaction delay that depends on whether it is urgent.
		/// </summary>
		private static bool Decir(Estado e, Situacion s, string matiz, string arg, float t, bool mezclar = false)
		{
			string key = PerfilesDialogo.Elegir(e.Perfil, s, matiz, t, mezclar);
			if (key == null) return false;

			int prioridad = DialogosRules.Defs[(int)s].Prioridad;
			e.UltimoDicho = t;
			if (e.Comp != null && e.Comp.LiderId != 0) UltimoGrupo[e.Comp.LiderId] = t;
			if (prioridad < 70) _ultimoGlobal = t;

			Pendientes.Add(new Pendiente
			{
				Quien = e,
				Clave = key,
				Arg = arg ?? "",
				Prioridad = prioridad,
				Sit = s,
				En = t + DialogosRules.Reaccion(prioridad >= 70, UnityEngine.Random.value)
			});
			return true;
		}

		private struct Pendiente { public Estado Quien; public string Clave; public string Arg; public int Prioridad; public float En; public Situacion Sit; }
		private static readonly List<Pendiente> Pendientes = new List<Pendiente>();

		/// <summary>
		/// Walks backwards so RemoveAt keeps unvisited indices valid. A line whose NPC died or lost
		/// its network view is dropped silently; otherwise it is broadcast and the emote plays
		/// here.
		/// </summary>
		private static void Soltar(float t)
		{
			for (int i = Pendientes.Count - 1; i >= 0; i--)
			{
				Pendiente pd = Pendientes[i];
				if (t < pd.En) continue;
				Pendientes.RemoveAt(i);
				Estado e = pd.Quien;
				if (e.C == null || e.C.IsDead() || e.Nview == null || !e.Nview.IsValid()) continue;
				Enviar(e.Nview.GetZDO().m_uid, pd.Clave, pd.Arg, pd.Prioridad);
				Gesto(e, pd.Sit);
			}
		}

		private struct Respuesta { public Estado Quien; public string Bromista; public float En; }
		private static readonly List<Respuesta> Respuestas = new List<Respuesta>();

		/// <summary>
		/// Proceeds only 30% of the time for a companion with a leader. The first other owned,
		/// following companion of the same leader within 12 m is asked to reply 2.5 s later.
		/// </summary>
		private static void PedirRespuesta(Estado quien, float t)
		{
			if (quien.Comp == null || quien.Comp.LiderId == 0 || UnityEngine.Random.value > 0.3f) return;
			for (int i = 0; i < Lista.Count; i++)
			{
				Estado o = Lista[i];
				if (ReferenceEquals(o, quien) || o.C == null || o.Comp == null) continue;
				if (o.Comp.LiderId != quien.Comp.LiderId || !o.Comp.Siguiendo) continue;
				if (o.Nview == null || !o.Nview.IsValid() || !o.Nview.IsOwner()) continue;
				if (Vector3.Distance(o.C.transform.position, quien.C.transform.position) > 12f) continue;
				Respuestas.Add(new Respuesta { Quien = o, Bromista = quien.Perfil, En = t + 2.5f });
				return;
			}
		}

		/// <summary>
		/// A reply is dropped if the NPC spoke less than 2 s ago or is no longer valid and owned.
		/// The joker's profile becomes the nuance only when it differs from the replier's own.
		/// </summary>
		private static void Responder(float t)
		{
			for (int i = Respuestas.Count - 1; i >= 0; i--)
			{
				Respuesta r = Respuestas[i];
				if (t < r.En) continue;
				Respuestas.RemoveAt(i);
				Estado e = r.Quien;
				if (e.C == null || e.C.IsDead() || e.Nview == null || !e.Nview.IsValid() || !e.Nview.IsOwner()
					|| t - e.UltimoDicho < 2f) continue;
				Decir(e, Situacion.Respuesta, r.Bromista != e.Perfil ? r.Bromista : null, "", t);
			}
		}

		/// <summary>
		/// Target 0 sends the line to every peer; without a routed RPC instance the line is shown
		/// locally through the same receiver.
		/// </summary>
		private static void Enviar(ZDOID npc, string clave, string arg, int prioridad)
		{
			if (ZRoutedRpc.instance != null)
				ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcDecir, npc, clave, arg ?? "", prioridad);
			else
				Recibir(0L, npc, clave, arg ?? "", prioridad);
		}

		/// <summary>
		/// Runs on every peer. It accepts only keys starting with "dialogo_", removes angle
		/// brackets and cuts the argument to 64 characters, and drops the line if the catalogue
		/// returns the key unchanged. The bubble sits 0.9 above the character's top point, and its
		/// duration scales with text length.
		/// </summary>
		private static void Recibir(long remitente, ZDOID npc, string clave, string arg, int prioridad)
		{
			if (!MTDialogosPlugin.Activo.Value || ZNetScene.instance == null || Chat.instance == null
				|| string.IsNullOrEmpty(clave)) return;
			if (!clave.StartsWith("dialogo_")) return;
			arg = arg == null ? "" : arg.Replace("<", "").Replace(">", "");
			if (arg.Length > 64) arg = arg.Substring(0, 64);

			GameObject go = ZNetScene.instance.FindInstance(npc);
			if (go == null) return;

			string dicho = arg.Length > 0
				? I18n.Tr.Get(clave, arg.StartsWith("$") ? I18n.Tr.Localize(arg) : arg)
				: I18n.Tr.Get(clave);
			if (dicho == clave) return;   // el catálogo no lo tiene: dicho no existe

			Character ch = go.GetComponent<Character>();
			string nombre = ch != null ? ch.GetHoverName() : "";
			bool urgente = prioridad >= 70;
			float altura = ch != null ? ch.GetTopPoint().y - go.transform.position.y + 0.9f : 2.6f;
			float dmg = DialogosRules.Duracion(dicho.Length) * MTDialogosPlugin.Duracion.Value;
			bool grande = MTDialogosPlugin.Grande.Value
				|| (urgente && MTDialogosPlugin.GrandeUrgente.Value);

			Chat.instance.SetNpcText(go, Vector3.up * altura,
				MTDialogosPlugin.Distancia.Value, dmg, nombre, dicho, grande);

			Player jugador = Player.m_localPlayer;
			if (jugador == null) return;
			float dist = Vector3.Distance(jugador.transform.position, go.transform.position);

			if (MTDialogosPlugin.UrgenteEnPantalla.Value && urgente && dist < 30f)
			{
				// The top-left HUD copy appears only for urgent lines from the local player's own
				// companion within 30 m.
				CompaneroNpc comp = ch != null ? Companeros.De(ch) : null;
				if (comp != null && comp.LiderId == jugador.GetPlayerID())
					jugador.Message(MessageHud.MessageType.TopLeft, "<color=#E8C872>" + nombre + "</color>: " + dicho);
			}

			// The chat copy uses the same configured distance as the bubble.
			if (MTDialogosPlugin.EnChat.Value && dist < MTDialogosPlugin.Distancia.Value)
				Chat.instance.AddString("<color=#E8C872>" + nombre + "</color>: " + dicho);
		}

		/// <summary>
		/// Called from the ZNet.Awake postfix: empties the per-session collections and bag caches,
		/// then registers the receiver for the new network session.
		/// </summary>
		internal static void RegistrarRpc()
		{
			Estados.Clear(); Lista.Clear(); Mudos.Clear(); Respuestas.Clear();
			Pendientes.Clear();
			UltimoGrupo.Clear();
			PerfilesDialogo.Reiniciar();
			if (ZRoutedRpc.instance != null)
				ZRoutedRpc.instance.Register<ZDOID, string, string, int>(RpcDecir, Recibir);
		}

		/// <summary>
		/// Maps a situation to an emote name; null means no gesture.
		/// </summary>
		private static string GestoDe(Situacion s)
		{
			switch (s)
			{
				case Situacion.Reencuentro: case Situacion.Saludo:
				case Situacion.VuelveLider: return "wave";
				case Situacion.JefeVencido: return "cheer";
				case Situacion.Seguir: case Situacion.FinCombate: case Situacion.Construir:
				case Situacion.EquipoNuevo: return "thumbsup";
				case Situacion.Jefe:
				case Situacion.Muchos: case Situacion.Combate: return "challenge";
				case Situacion.Broma: return "laugh";
				case Situacion.Respuesta: case Situacion.Recuerdo: return "shrug";
				case Situacion.Bioma: case Situacion.Anecdota: case Situacion.Mazmorra: return "point";
				case Situacion.Confianza: return "bow";
				case Situacion.Ayuda: case Situacion.LiderHerido: return "comehere";
				case Situacion.LiderMuerto: case Situacion.AliadoMuerto: case Situacion.FinDuro: return "despair";
				case Situacion.Esperar: return "nonono";
				default: return null;
			}
		}

		/// <summary>
		/// The personality may veto the gesture. It is also skipped when dead, attacking, swimming,
		/// airborne, threatened within 24 m, sitting, or moving faster than 2.5, except for combat
		/// announcements.
		/// </summary>
		private static void Gesto(Estado e, Situacion s)
		{
			string gesto = GestoDe(s);
			Character con = e != null ? e.C : null;
			if (con != null && !(PersonalidadNpc.PermiteGesto(con, gesto)))
				gesto = null;

			if (gesto == null || e == null || e.C == null || e.C.IsDead()
				|| e.C.InAttack() || e.C.IsSwimming() || !e.C.IsOnGround()) return;
			if (Presas.EnPeligro(e.C, 24f)) return;

			if (e.Comp != null && e.Comp.Sentado) return;
			if (s != Situacion.Combate && s != Situacion.Jefe && s != Situacion.Muchos &&
				e.C.GetVelocity().magnitude > 2.5f) return;

			ZSyncAnimation sync = e.C.GetComponent<ZSyncAnimation>();
			if (sync == null) return;
			sync.SetTrigger("emote_" + gesto);
		}

		/// <summary>
		/// Topics Charlar cycles through when a player asks to chat.
		/// </summary>
		private static readonly Situacion[] TemasRueda =
		{
			Situacion.Anecdota, Situacion.Recuerdo, Situacion.Broma,
			Situacion.Ambiente, Situacion.Respuesta, Situacion.Saludo
		};

		/// <summary>
		/// Chat topics held at most 45 s away while the leader sits.
		/// </summary>
		private static readonly Situacion[] Charla = { Situacion.Anecdota, Situacion.Broma, Situacion.Recuerdo };

		/// <summary>
		/// Random source handed to DialogosRules.Elegir.
		/// </summary>
		private static readonly Func<double> Azar = () => UnityEngine.Random.value;
		/// <summary>
		/// Last time any NPC spoke a line below priority 70, shared by all NPCs.
		/// </summary>
		private static float _ultimoGlobal = -100f;

		private static bool Ocupado()
		{
			return InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible() || Console.IsVisible()
				|| Chat.instance != null && Chat.instance.HasFocus();
		}

		/// <summary>
		/// Hashes the names of worn chest, leg, shoulder and helmet items in equipped order, seed
		/// 17 and multiplier 31, with wrap-around. One helmet with hash h gives 527 + h. When
		/// nothing counts the result is 0.
		/// </summary>
		private static int Equipo(Player p)
		{
			Inventory inv = p.GetInventory();
			if (inv == null) return 0;

			int mezcla = 17;
			List<ItemDrop.ItemData> puesto = inv.GetEquippedItems();
			for (int i = 0; i < puesto.Count; i++)
			{
				ItemDrop.ItemData d = puesto[i];
				ItemDrop.ItemData.ItemType t = d.m_shared.m_itemType;
				if (t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs
					|| t == ItemDrop.ItemData.ItemType.Shoulder || t == ItemDrop.ItemData.ItemType.Helmet)
					mezcla = mezcla * 31 + d.m_shared.m_name.GetStableHashCode();
			}

			return mezcla != 17 ? mezcla : 0;
		}

		/// <summary>
		/// Reused scratch list for Recordar's candidates.
		/// </summary>
		private static readonly List<string> Recuerdos = new List<string>();
		/// <summary>
		/// Collects the memories worth recalling: bosses, three or more days together, three or
		/// more saves, or a near death. One is picked at random. Bosses carry a random boss name,
		/// days and saves carry their count, and a near death carries no argument.
		/// </summary>
		private static void Recordar(MemoriaCompanero m, out string matiz, out string arg)
		{
			matiz = null; arg = "";
			Recuerdos.Clear();

			List<string> jefes = m.Jefes();
			if (jefes.Count > 0) Recuerdos.Add("jefe");
			if (m.Dias >= 3) Recuerdos.Add("dias");
			if (m.Salvo >= 3) Recuerdos.Add("salvo");
			if (m.Casi >= 1) Recuerdos.Add("casi");
			if (Recuerdos.Count == 0) return;

			matiz = Recuerdos[UnityEngine.Random.Range(0, Recuerdos.Count)];
			if (matiz == "jefe") { arg = jefes[UnityEngine.Random.Range(0, jefes.Count)]; return; }
			if (matiz == "dias") arg = m.Dias.ToString(System.Globalization.CultureInfo.InvariantCulture);
			if (matiz == "salvo") arg = m.Salvo.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
