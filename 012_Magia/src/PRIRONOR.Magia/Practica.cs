/*
 * Keeps a per-school practice total and a count of spells already revealed by practice, both
 * stored as invariant-culture strings in the player's custom data. Sumar adds practice and, once
 * the total reaches the threshold for the current count, asks Aprendizaje for a new spell of that
 * school. The two Harmony postfixes act only for the local player: reading a rune stone hands it
 * to Runas, and equipping anything while holding a focus calls Aprendizaje.Despertar.
 */
using HarmonyLib;

namespace PRIRONOR.Magia
{
	/// La práctica de una escuela se acumula; al llegar al umbral revela
	/// un conjuro nuevo de esa escuela.
	public static class Practica
	{
		private static string Key(Escuela e) { return "PRIRONOR.Magia.Practica." + e; }
		private static string NKey(Escuela e) { return "PRIRONOR.Magia.PracticaN." + e; }

		/// <summary>
		/// A missing key or a value that doesn't parse reads as 0, so a new school starts with no
		/// progress and no reveals.
		/// </summary>
		private static float Leer(Player p, string k)
		{
			string s;
			float f;
			return p.m_customData.TryGetValue(k, out s) && float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f) ? f : 0f;
		}

		public static float Umbral(int revelaciones) { return RangoRules.PracticaUmbral(revelaciones, MTMagiaPlugin.PracticaPrimera.Value, MTMagiaPlugin.PracticaCada.Value); }

		public static float Progreso(Player p, Escuela e) { return Leer(p, Key(e)); }
		public static float Siguiente(Player p, Escuela e) { return Umbral((int)Leer(p, NKey(e))); }

		public static void Sumar(Player p, Escuela e, float cantidad)
		{
			if (p == null || cantidad <= 0f) return;
			float nuevo = Leer(p, Key(e)) + cantidad;
			int n = (int)Leer(p, NKey(e));
			if (nuevo >= Umbral(n))
			{
				Spell s = Aprendizaje.Nuevo(p, e, 0, Escuelas.Rank(p, e));
				// If no spell comes back, the total is kept above the threshold, so the next Sumar
				// for that school tries again.
				if (s != null)
				{
					nuevo = 0f;
					p.m_customData[NKey(e)] = (n + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
					Aprendizaje.Teach(p, s, PRIRONOR.Core.I18n.Tr.Get("magia_practice_reveals", Escuelas.Name(e)));
				}
			}
			// Stored with at most two decimals, so 3.456 is saved as "3.46".
			p.m_customData[Key(e)] = nuevo.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	/// Leer una piedra rúnica la pasa a las runas del jugador local.
	[HarmonyPatch(typeof(RuneStone), "Interact")]
	public static class RunasLeerPatch
	{
		private static void Postfix(RuneStone __instance, Humanoid character, bool hold)
		{
			// Held interactions are ignored, so only a normal press reads the stone.
			if (hold || !(character is Player p) || p != Player.m_localPlayer) return;
			try { Runas.Leer(p, __instance); }
			catch (System.Exception e) { MTMagiaPlugin.Log.LogError("Runas: " + e); }
		}
	}

	/// Equipar algo con un foco en la mano despierta lo aprendido.
	[HarmonyPatch(typeof(Humanoid), "EquipItem")]
	public static class DespertarAlEmpunarPatch
	{
		private static void Postfix(Humanoid __instance)
		{
			if (__instance is Player p && p == Player.m_localPlayer && Focus.HasFocus(p))
				Aprendizaje.Despertar(p);
		}
	}
}
