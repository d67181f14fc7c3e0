/*
 * Registers the magic and loot pages of the journal, links the spell menu to the journal's window
 * and Escape handling, and draws each school's rank progress and where staffs and scrolls drop.
 * Escuelas computes a player's rank per school from casts, kills, Reserva skill and defeated
 * bosses, and caps that computed rank at the highest spell rank of the school. The rank actually
 * used is the larger of that computed rank and the rank stored in the player's custom data. Ranks
 * are cached per player and frame, and SetRank and UpdateRank clear that cache after writing. The
 * same rank indexes the power and cost-cut tables. EstadoLanzamiento holds one casting phase with
 * its spell and raises an event when the phase changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PRIRONOR.Core;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.I18n;
using UnityEngine;
namespace PRIRONOR.Magia
{
	public static class DiarioMagia
	{
		/// <summary>
		/// Language that FuentesBotin was built in; when Tr.Current differs, the cache is cleared
		/// so drop sources are relocalized.
		/// </summary>
		private static string _idiomaBotin;
		/// <summary>
		/// Order of the loot page; entries whose prefab or ItemDrop cannot be found are skipped
		/// silently.
		/// </summary>
		private static readonly string[] OrdenBotin = new string[18]
		{
			"MT_BastonAprendiz", "MT_BastonAdepto", "MT_BastonMaestro", "MT_BastonArchimago", "MT_BastonAgua", "MT_BastonSilfide", "MT_BastonRudeus", "MT_BastonTempestad", "MT_BastonAquaHeartia", "MT_BastonAzurith",
			"MT_BastonZefiria", "MT_BastonNihilum", "MT_BastonIgnivar", "MT_BastonAurelia", "MT_PergaminoMagiaRara", "MT_PergaminoGravedad", "MT_GrimorioRunico", "MT_GranGrimorio"
		};
		/// <summary>
		/// Per-item cache of the finished, localized source line, including the empty string for
		/// items no creature drops.
		/// </summary>
		private static readonly Dictionary<string, string> FuentesBotin = new Dictionary<string, string>();
		public static void Registrar()
		{
			Paginas.Registrar(new DiarioPagina
			{
				Id = "magia",
				TituloKey = "diario_tab_magic",
				Orden = 20,
				Dibujar = (Action<Player, DiarioEscritor>)Dibujar
			});
			Paginas.Registrar(new DiarioPagina
			{
				Id = "botin",
				TituloKey = "diario_tab_loot",
				Orden = 95,
				Dibujar = (Action<Player, DiarioEscritor>)DibujarBotin
			});
			// Lets the journal know the spell menu is open, and lets Escape close that menu.
			DiarioVentana.OtroMenuAbierto = () => Caster.MenuOpen;
			VentanasEsc.Registrar((Func<bool>)(() => Caster.MenuOpen), (Action)delegate
			{
				Caster.ToggleMenu(open: false);
			});
			DiarioEstudios.Registrar();
			// Each armor piece gets the same sheet icon and text key in the recipe book.
			string[] array = new string[4] { "MT_ArmaduraMk1", "MT_CascoMk1", "MT_CorazaMk1", "MT_GrebasMk1" };
			foreach (string ci in array)
			{
				string itemId = ci;
				Recetario.RegistrarLamina(itemId, () => MTMagiaPlugin.Icon("lamina_mk1"), "diario_mk1_sheet");
			}
		}
		/// <summary>
		/// Scans every creature's drop list for the item and builds entries such as "Troll 12.5 %"
		/// from a chance of 0.125. Entries are sorted by chance, highest first, with duplicates
		/// removed, and joined with " · ". The creature name falls back to the prefab key when
		/// ZNetScene or its Character is missing. A result built that way stays cached until the
		/// language changes.
		/// </summary>
		private static string Fuentes(string item)
		{
			if (_idiomaBotin != Tr.Current)
			{
				FuentesBotin.Clear();
				_idiomaBotin = Tr.Current;
			}
			if (FuentesBotin.TryGetValue(item, out var value))
			{
				return value;
			}
			List<KeyValuePair<float, string>> list = new List<KeyValuePair<float, string>>();
			foreach (KeyValuePair<string, BastonesDropPatch.Drop[]> item2 in BastonesDropPatch.Table)
			{
				BastonesDropPatch.Drop[] value2 = item2.Value;
				for (int i = 0; i < value2.Length; i++)
				{
					BastonesDropPatch.Drop drop = value2[i];
					if (drop.Item == item)
					{
						Character component = ((ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab(item2.Key)?.GetComponent<Character>() : null);
						string key = ((component != null) ? Tr.Localize(component.m_name) : item2.Key);
						list.Add(new KeyValuePair<float, string>(drop.Chance, key + " " + (drop.Chance * 100f).ToString("0.#", CultureInfo.InvariantCulture) + " %"));
					}
				}
			}
			value = string.Join(" · ", (from x in list
				orderby x.Key descending
				select x.Value).Distinct().ToArray());
			FuentesBotin[item] = value;
			return value;
		}
		private static void DibujarBotin(Player p, DiarioEscritor e)
		{
			e.Titulo(Tr.Get("diario_tab_loot"));
			e.Parrafo(Tr.Get("diario_loot_intro"), DiarioEscritor.TintaSuave, 15);
			// Without ObjectDB no item prefab can be resolved, so only the title and intro are
			// shown.
			if ((UnityEngine.Object)ObjectDB.instance == null)
			{
				return;
			}
			// num is the page scale and num2 the icon side in unscaled units.
			float num = e.S(1f);
			float num2 = 52f;
			string[] ordenBotin = OrdenBotin;
			foreach (string text in ordenBotin)
			{
				ItemDrop component = ObjectDB.instance.GetItemPrefab(text)?.GetComponent<ItemDrop>();
				if ((bool)component)
				{
					ItemDrop.ItemData.SharedData shared = component.m_itemData.m_shared;
					float y = e.Y;
					// The icon is drawn only when on screen, but the layout below still advances
					// so off-screen rows keep their height.
					if (DiarioEscritor.Visible(e.Y, num2 * num))
					{
						RecortesDiario.Dibujar(new Rect(e.X, e.Y, num2 * num, num2 * num), (shared.m_icons != null && shared.m_icons.Length != 0) ? shared.m_icons[0] : null, 1f, -1.4f);
					}
					float x = e.X;
					float ancho = e.Ancho;
					// Text sits right of the icon: at scale 1 it moves 64 units right and loses 64
					// units of width, restored after the entry.
					e.X += (num2 + 12f) * num;
					e.Ancho -= (num2 + 12f) * num;
					e.Parrafo("<b>" + Tr.Localize(shared.m_name) + "</b>", DiarioEscritor.Tinta, 17);
					if (text == "MT_PergaminoMagiaRara" || text == "MT_PergaminoGravedad" || text == "MT_GrimorioRunico" || text == "MT_GranGrimorio")
					{
						e.Parrafo(Tr.Get("diario_kind_knowledge"), DiarioEscritor.TintaAzul, 14);
					}
					string text2 = Fuentes(text);
					if (text2.Length > 0)
					{
						e.Parrafo(Tr.Get("diario_loot_from", text2), DiarioEscritor.Tinta, 14);
					}
					if (text == "MT_PergaminoMagiaRara" && MTMagiaPlugin.PrecioPergamino.Value > 0)
					{
						e.Parrafo(Tr.Get("diario_loot_haldor", MTMagiaPlugin.PrecioPergamino.Value), DiarioEscritor.TintaOro, 14);
					}
					e.X = x;
					e.Ancho = ancho;
					// The row is at least icon height plus 6 (58 at scale 1), so a short
					// description cannot let the next icon overlap.
					e.Y = Mathf.Max(e.Y, y + (num2 + 6f) * num);
					e.Espacio(10f);
				}
			}
		}
		/// <summary>
		/// Returns null for schools not listed, such as Sangre and Mente.
		/// </summary>
		public static string NameKey(Escuela e) => e switch
		{
			Escuela.Fuego => "magia_fire", 
			Escuela.Agua => "magia_water", 
			Escuela.Viento => "magia_wind", 
			Escuela.Tierra => "magia_earth", 
			Escuela.Sanacion => "magia_healing", 
			Escuela.Desintoxicacion => "magia_detox", 
			Escuela.Barrera => "magia_barrier", 
			Escuela.Invocacion => "magia_summoning", 
			Escuela.Gravedad => "magia_gravity", 
			_ => null, 
		};
		/// <summary>
		/// Uses the text key with an "@" prefix when the school has one, otherwise the raw enum
		/// name.
		/// </summary>
		private static string Arg(Escuela e)
		{
			if (NameKey(e) != null)
			{
				return "@" + NameKey(e);
			}
			return e.ToString();
		}
		/// <summary>
		/// Records the rank-up in the chronicle and unlocks the ranks sheet.
		/// </summary>
		public static void RangoSubido(Player p, Escuela e, int rango)
		{
			Cronica.Anotar(p, "cronica_magic_rank", Arg(e), "@core_rank_" + rango.ToString(CultureInfo.InvariantCulture));
			Laminas.Desbloquear(p, "pagina_rangos");
		}
		/// <summary>
		/// A null spell records nothing.
		/// </summary>
		public static void HechizoAprendido(Player p, Spell s)
		{
			if (s != null)
			{
				Cronica.AnotarVariado(p, "cronica_spell_learned", 3, "@magia_spell_" + s.Id, Arg(s.School));
			}
		}
		/// <summary>
		/// Schools with no known spell and rank 0 are not drawn; they are only counted for the
		/// undiscovered-schools line.
		/// </summary>
		private static void Dibujar(Player p, DiarioEscritor e)
		{
			e.Titulo(Tr.Get("diario_tab_magic"));
			e.Meta(DiarioEstudios.MetaMagia(p));
			HashSet<string> known = Pergaminos.Known(p);
			e.Parrafo(Tr.Get("diario_magic_intro", known.Count, SpellBook.All.Count), DiarioEscritor.TintaSuave, 15);
			e.Subtitulo(Tr.Get("diario_magic_howto_title"));
			e.Parrafo(Tr.Get("diario_magic_howto"), DiarioEscritor.Tinta, 14);
			DiarioEstudios.EscaleraGuardianes(p, e);
			Laminas.Dibujar(p, e, "pagina_mana");
			float escala = DiarioEscritor.EscalaActual;
			int num = 0;
			Escuela[] all = Escuelas.All;
			foreach (Escuela escuela in all)
			{
				// Only spells the player knows whose primary school is this one, listed by
				// ascending rank.
				List<Spell> list = SpellBook.All.Where((Spell x) => x.School == escuela && known.Contains(x.Id)).OrderBy((Spell x) => x.Rank).ToList();
				int num2 = Escuelas.Rank(p, escuela);
				if (list.Count <= 0 && num2 <= 0)
				{
					num++;
					continue;
				}
				e.Espacio(12f);
				float y = e.Y;
				Sprite icono = MTMagiaPlugin.Icon(Caster.SchoolIconName(escuela));
				RecortesDiario.Dibujar(new Rect(e.X, e.Y + 4f * escala, 34f * escala, 34f * escala), icono, 1f, -1.4f);
				float x2 = e.X;
				float ancho = e.Ancho;
				e.X += 44f * escala;
				e.Ancho -= 44f * escala;
				e.Parrafo("<b>" + Escuelas.Name(escuela) + "</b>", DiarioEscritor.Tinta, 20);
				e.Dato(Tr.Get("diario_current_rank"), Rangos.Name(num2));
				e.Dato(Tr.Get("diario_magic_power"), "×" + Escuelas.Power(p, escuela).ToString("0.00", CultureInfo.InvariantCulture), DiarioEscritor.TintaAzul);
				// Rank 6 is the top, so no next-rank requirements are shown.
				if (num2 >= 6)
				{
					e.Parrafo(Tr.Get("diario_rank_max"), DiarioEscritor.TintaOro, 14);
				}
				else
				{
					// Casts needed for the next rank against casts counted since the current rank.
					int num3 = MagiaLogros.Needed[num2 + 1];
					int num4 = (int)MagiaLogros.CastsDesde(p, escuela, num2);
					e.Dato(Tr.Get("diario_target_rank"), Rangos.Name(num2 + 1));
					e.Parrafo(Tr.Get("diario_practice_rank", Rangos.Name(num2)), DiarioEscritor.TintaSuave, 14);
					e.Requisito(Tr.Get("diario_casts_next", Rangos.Name(num2 + 1)), num4, num3);
					Requisitos(p, e, escuela, num2 + 1);
				}
				if (list.Count > 0)
				{
					e.Espacio(8f);
					foreach (Spell item in list)
					{
						e.Dato(item.Name, Rangos.Name(item.Rank), DiarioEscritor.TintaSuave);
					}
				}
				e.X = x2;
				e.Ancho = ancho;
				// Keeps the block at least as tall as the 34-unit school icon plus its offset.
				e.Y = Mathf.Max(e.Y, y + 42f * escala);
				e.Espacio(8f);
				e.Raya(e.X, e.Y, e.Ancho, DiarioEscritor.TintaSuave, 0.5f);
			}
			if (num > 0)
			{
				e.Parrafo(Tr.Get("diario_undiscovered_schools", num), DiarioEscritor.TintaSuave, 15);
			}
			Laminas.Dibujar(p, e, "pagina_rangos");
			Laminas.Dibujar(p, e, "pagina_guardianes");
		}
		/// <summary>
		/// Lists what is still missing for rank siguiente. Kill requirements apply only to the
		/// first rank. Reserva and boss thresholds come from tables indexed by the rank clamped to
		/// 0..6.
		/// </summary>
		private static void Requisitos(Player p, DiarioEscritor e, Escuela esc, int siguiente)
		{
			if (siguiente == 1 && Escuelas.KillsNecesarios(esc) > 0)
			{
				e.Requisito(Tr.Get("diario_magic_kills"), MagiaLogros.Kills(p, esc), Escuelas.KillsNecesarios(esc));
			}
			else if (siguiente == 1)
			{
				e.Parrafo(Tr.Get("diario_magic_no_kills"), DiarioEscritor.TintaSuave, 14);
			}
			float num = RangoRules.Reserva[Mathf.Clamp(siguiente, 0, 6)];
			if (num > 0f)
			{
				e.Requisito(Tr.Get("core_skill_reserva"), p.GetSkillLevel(MTSkills.Reserva), num);
			}
			string text = Escuelas.JefesPorRango()[Mathf.Clamp(siguiente, 0, 6)];
			// Alternatives are separated by '|'; the boss line appears only when none of them has
			// been defeated, so with "a|b" beating either one hides it.
			if (!string.IsNullOrEmpty(text) && !text.Split('|').Select((string j) => j.Trim()).Any((string j) => Escuelas.Defeated(p, j)))
			{
				List<string> list = new List<string>();
				string[] array = text.Split('|');
				foreach (string n in array)
				{
					list.Add(Tr.Localize(EventosCore.NombreJefe(n.Trim())));
				}
				e.Parrafo(Tr.Get("diario_need_boss", string.Join(" / ", list)), DiarioEscritor.TintaRoja, 14);
			}
		}
	}
	public static class Escuelas
	{
		/// <summary>
		/// Rank indices 0..6 used by the tables and rank names below.
		/// </summary>
		public const int Principiante = 0;
		public const int Intermedio = 1;
		public const int Avanzado = 2;
		public const int Santo = 3;
		public const int Rey = 4;
		public const int Emperador = 5;
		public const int Dios = 6;
		/// <summary>
		/// Schools shown in the journal, excluding Sangre and Mente.
		/// </summary>
		public static readonly Escuela[] All = ((Escuela[])Enum.GetValues(typeof(Escuela))).Where((Escuela e) => e != Escuela.Sangre && e != Escuela.Mente).ToArray();
		/// <summary>
		/// Cached highest spell rank per school, filled once spells are loaded.
		/// </summary>
		private static readonly Dictionary<Escuela, int> _tope = new Dictionary<Escuela, int>();
		private static string[] _jefes;
		private static string _jefesCfg;
		/// <summary>
		/// Player whose ranks sit in the frame cache; a different player clears it.
		/// </summary>
		private static Player _rankP;
		private static readonly Dictionary<Escuela, int> _killsNecesarios = new Dictionary<Escuela, int>();
		public static string[] RankNames => PRIRONOR.Core.Rangos.Names;

		/// <summary>
		/// Attack and support magic levels are each the best Level among their five schools;
		/// support includes Sangre.
		/// </summary>
		public static void Register()
		{
			PRIRONOR.Core.Especialidades.Especialidades.AttackMagicLevel = (Player p) => (from e in new Escuela[5]
				{
					Escuela.Fuego,
					Escuela.Agua,
					Escuela.Viento,
					Escuela.Tierra,
					Escuela.Gravedad
				}
				select Level(p, e)).Max();
			PRIRONOR.Core.Especialidades.Especialidades.SupportMagicLevel = (Player p) => (from e in new Escuela[5]
				{
					Escuela.Sanacion,
					Escuela.Desintoxicacion,
					Escuela.Barrera,
					Escuela.Invocacion,
					Escuela.Sangre
				}
				select Level(p, e)).Max();
		}

		/// <summary>
		/// Every school other than Sangre trains the same magic skill.
		/// </summary>
		public static Skills.SkillType Skill(Escuela e)
		{
			if (e != Escuela.Sangre)
			{
				return MTSkills.Magia;
			}
			return MTSkills.MagiaSangre;
		}

		public static string Name(Escuela e) => e switch
		{
			Escuela.Fuego => Tr.Get("magia_fire"), 
			Escuela.Agua => Tr.Get("magia_water"), 
			Escuela.Viento => Tr.Get("magia_wind"), 
			Escuela.Tierra => Tr.Get("magia_earth"), 
			Escuela.Sanacion => Tr.Get("magia_healing"), 
			Escuela.Desintoxicacion => Tr.Get("magia_detox"), 
			Escuela.Barrera => Tr.Get("magia_barrier"), 
			Escuela.Invocacion => Tr.Get("magia_summoning"), 
			Escuela.Gravedad => Tr.Get("magia_gravity"), 
			_ => e.ToString(), 
		};

		/// <summary>
		/// Maps English school names, in any case, to enum member names; anything else comes back
		/// unchanged.
		/// </summary>
		public static string Arg(string a)
		{
			return a.ToLowerInvariant() switch
			{
				"fire" => "Fuego", 
				"water" => "Agua", 
				"wind" => "Viento", 
				"earth" => "Tierra", 
				"gravity" => "Gravedad", 
				"healing" => "Sanacion", 
				"detox" => "Desintoxicacion", 
				"barrier" => "Barrera", 
				"summoning" => "Invocacion", 
				_ => a, 
			};
		}

		public static float Level(Player p, Escuela e)
		{
			// Scales rank 0..6 to 0..100, so rank 3 gives 50 and rank 1 about 16.67.
			return (float)Rank(p, e) * 100f / 6f;
		}

		public static int RankFromLevel(Player p, Escuela e)
		{
			RangoRules.Falta falta;
			return RankFromLevel(p, e, out falta);
		}

		/// <summary>
		/// Casts are counted from the highest rank at or below r that has a spell in this school,
		/// and each rank's boss requirement comes from JefesPorRango. A result above the school's
		/// top spell rank is lowered to it and reports nothing missing.
		/// </summary>
		public static int RankFromLevel(Player p, Escuela e, out RangoRules.Falta falta)
		{
			string[] jefes = JefesPorRango();
			int num = RangoMaximo(e);
			int result = RangoRules.Rango((int r) => MagiaLogros.CastsDesde(p, e, RangoConHechizos(e, r)), MagiaLogros.Needed, MagiaLogros.Kills(p, e), KillsNecesarios(e), (int r) => JefeOk(p, jefes[r]), p.GetSkillLevel(MTSkills.Reserva), out falta);
			if (result > num)
			{
				result = num;
				falta = RangoRules.Falta.Nada;
			}
			return result;
		}

		/// <summary>
		/// Counts spells whose primary or secondary school is e; with no such spell the cap is 6.
		/// An empty spell book also returns 6 but is not cached, so a later call after spells load
		/// gets the real value.
		/// </summary>
		public static int RangoMaximo(Escuela e)
		{
			if (_tope.TryGetValue(e, out var value))
			{
				return value;
			}
			if (SpellBook.All.Count == 0)
			{
				return 6;
			}
			List<Spell> list = SpellBook.All.Where((Spell s) => (s.School == e) ? true : (s.School2.GetValueOrDefault() == e && s.School2.HasValue)).ToList();
			value = ((list.Count == 0) ? 6 : list.Max((Spell s) => s.Rank));
			_tope[e] = value;
			return value;
		}

		/// <summary>
		/// Walks down from r to find a rank with a spell in the school: with spells at ranks 1 and
		/// 3, r = 2 gives 1; no match gives 0.
		/// </summary>
		private static int RangoConHechizos(Escuela e, int r)
		{
			for (int num = r; num > 0; num--)
			{
				if (SpellBook.All.Any((Spell s) => ((s.School == e || (s.School2.GetValueOrDefault() == e && s.School2.HasValue)) ? true : false) && s.Rank == num))
				{
					return num;
				}
			}
			return 0;
		}

		/// <summary>
		/// Clears the kill cache so thresholds are recomputed, for example after spells change.
		/// </summary>
		public static void ReiniciarKills()
		{
			_killsNecesarios.Clear();
		}

		/// <summary>
		/// 25 kills are needed when the school has an offensive rank-0 spell as primary school,
		/// otherwise none. An empty spell book returns 25 without caching.
		/// </summary>
		public static int KillsNecesarios(Escuela e)
		{
			if (_killsNecesarios.TryGetValue(e, out var value))
			{
				return value;
			}
			if (SpellBook.All.Count == 0)
			{
				return 25;
			}
			value = (SpellBook.All.Any((Spell s) => s.School == e && s.Rank == 0 && s.Rol == Rol.Ofensivo) ? 25 : 0);
			_killsNecesarios[e] = value;
			return value;
		}

		/// <summary>
		/// Reparsed only when the config string changes; otherwise the cached array is returned.
		/// </summary>
		public static string[] JefesPorRango()
		{
			string value = MTMagiaPlugin.JefesPorRango?.Value;
			if (_jefes != null && _jefesCfg == value)
			{
				return _jefes;
			}
			_jefesCfg = value;
			_jefes = JefesDe(value);
			return _jefes;
		}

		/// <summary>
		/// One semicolon-separated entry per rank; missing entries become empty (no boss needed)
		/// and extra ones are ignored. An empty config returns the default array itself.
		/// </summary>
		private static string[] JefesDe(string cfg)
		{
			if (string.IsNullOrEmpty(cfg))
			{
				return RangoRules.JefesPorDefecto;
			}
			string[] array = cfg.Split(';');
			string[] array2 = new string[RangoRules.JefesPorDefecto.Length];
			for (int i = 0; i < array2.Length; i++)
			{
				array2[i] = ((i < array.Length) ? array[i].Trim() : "");
			}
			return array2;
		}

		/// <summary>
		/// An empty requirement passes; otherwise any defeated '|' alternative passes.
		/// </summary>
		private static bool JefeOk(Player p, string req)
		{
			if (string.IsNullOrEmpty(req))
			{
				return true;
			}
			string[] array = req.Split('|');
			for (int i = 0; i < array.Length; i++)
			{
				if (Defeated(p, array[i].Trim()))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Checks the guild's record first, then the world's global key; without ZoneSystem the
		/// latter is false.
		/// </summary>
		public static bool Defeated(Player p, string key)
		{
			if (!PRIRONOR.Core.Especialidades.Gremio.TieneJefe(p, key))
			{
				if (!(ZoneSystem.instance != null))
				{
					return false;
				}
				return ZoneSystem.instance.GetGlobalKey(key);
			}
			return true;
		}

		private static string RankKey(Escuela e)
		{
			// Builds each school's custom-data key once, indexed by enum value, so values must
			// stay below 16.
			return _rankKeys[(int)e] ?? (_rankKeys[(int)e] = "PRIRONOR.Magia.Rango." + e);
		}

		public static int StoredRank(Player p, Escuela e)
		{
			// A missing or unparsable value counts as rank 0.
			if (!p.m_customData.TryGetValue(RankKey(e), out var value) || !int.TryParse(value, out var result))
			{
				return 0;
			}
			return result;
		}

		private static readonly string[] _rankKeys = new string[16];

		private static readonly int[] _rankFrame = new int[16];

		private static readonly int[] _rankVal = new int[16];

		public static int Rank(Player p, Escuela e)
		{
			int num = (int)e;
			// Adding 1 keeps a cleared slot (0) from matching frame 0.
			int num2 = Time.frameCount + 1;
			if (p == _rankP && _rankFrame[num] == num2)
			{
				return _rankVal[num];
			}
			if (p != _rankP)
			{
				_rankP = p;
				Array.Clear(_rankFrame, 0, _rankFrame.Length);
			}
			_rankFrame[num] = num2;
			// Stored rank is never undercut by a lower computed rank.
			return _rankVal[num] = Mathf.Max(StoredRank(p, e), RankFromLevel(p, e));
		}

		/// <summary>
		/// Forces the next Rank call to recompute even within the same frame.
		/// </summary>
		private static void InvalidarRango()
		{
			Array.Clear(_rankFrame, 0, _rankFrame.Length);
		}

		public static void SetRank(Player p, Escuela e, int rank)
		{
			p.m_customData[RankKey(e)] = rank.ToString();
			InvalidarRango();
		}

		/// <summary>
		/// Writes only when the computed rank exceeds the stored one, so stored ranks never go down
		/// here; returns whether it rose.
		/// </summary>
		public static bool UpdateRank(Player p, Escuela e)
		{
			int num = RankFromLevel(p, e);
			if (num <= StoredRank(p, e))
			{
				return false;
			}
			p.m_customData[RankKey(e)] = num.ToString();
			InvalidarRango();
			return true;
		}

		/// <summary>
		/// Rank 3 gives Power 1.35 and rank 6 gives 2.0.
		/// </summary>
		private static readonly float[] PowerByRank = new float[7] { 0f, 0.1f, 0.2f, 0.35f, 0.5f, 0.7f, 1f };

		public static float Power(Player p, Escuela e)
		{
			return 1f + PowerByRank[Rank(p, e)];
		}

		/// <summary>
		/// Fraction cut from costs: rank 6 cuts 22%.
		/// </summary>
		private static readonly float[] CostCutByRank = new float[7] { 0f, 0.03f, 0.06f, 0.1f, 0.14f, 0.18f, 0.22f };

		public static float CostCut(Player p, Escuela e)
		{
			return CostCutByRank[Rank(p, e)];
		}
	}
	/// <summary>
	/// A null spell always forces Libre, and in Libre the spell is always cleared.
	/// </summary>
	internal sealed class EstadoLanzamiento
	{
		public FaseLanzamiento Fase { get; private set; }
		public Spell Hechizo { get; private set; }
		public bool Libre => Fase == FaseLanzamiento.Libre;
		public event Action<FaseLanzamiento, FaseLanzamiento> Cambio;
		/// <summary>
		/// Gives the spell only while in that phase, otherwise null.
		/// </summary>
		public Spell En(FaseLanzamiento fase) => Fase != fase ? null : Hechizo;
		public void Pasar(FaseLanzamiento fase, Spell hechizo)
		{
			if (hechizo == null)
			{
				fase = FaseLanzamiento.Libre;
			}
			FaseLanzamiento fase2 = Fase;
			Fase = fase;
			Hechizo = ((fase == FaseLanzamiento.Libre) ? null : hechizo);
			// Changing only the spell within the same phase raises no event.
			if (fase2 != fase)
			{
				this.Cambio?.Invoke(fase2, fase);
			}
		}
		/// <summary>
		/// Resets only when still in the given phase, so ending a stale phase does not cancel a
		/// newer one.
		/// </summary>
		public void Terminar(FaseLanzamiento fase)
		{
			if (Fase == fase)
			{
				Pasar(FaseLanzamiento.Libre, null);
			}
		}
	}
}
