/*
 * Defines a magic spell as a Habilidad. Its name and description are translated, with Spanish
 * fallbacks. Its cost, cast modes and activation come from Caster settings and configuration.
 * Choosing and casting are routed to the single Caster.Instance, and the effect runs through the
 * Cast delegate with the power that Caster computes. QueCobrar checks affordability before Cobrar
 * charges, and both recompute the costs rather than carrying amounts in the Pago.
 */
using System;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Rueda;
using UnityEngine;

namespace PRIRONOR.Magia
{
	public class Spell : PRIRONOR.Core.Habilidades.Habilidad
	{
		public string Id { get => Clave; set => Clave = value; }
		/// Nombre y descripción salen del idioma del cliente;
		/// los campos Es son el respaldo si no hay traducción.
		public string Name { get => PRIRONOR.Core.I18n.Tr.GetOr("magia_spell_" + Id, NameEs); set => NameEs = value; }
		public string NameEs;
		public string Description { get => PRIRONOR.Core.I18n.Tr.GetOr("magia_spell_" + Id + "_d", DescriptionEs); set => DescriptionEs = value; }
		public string DescriptionEs;
		public Escuela School;
		public int Rank;
		/// Segunda escuela opcional: si School2 trae una, el conjuro es combinado.
		public Escuela? School2;
		public bool IsCombined { get { return School2.HasValue; } }
		public SpellType Type;
		public float HealthFraction; // parte de la vida máxima que cobra, sumada al Vida fijo
		public bool Destructive;
		public bool Rare;
		public bool Chargeable = true;
		public float SustainTick = 0.3f, SustainCost = 0.25f, SustainPower = 0.45f;
		public float SustainRamp = 1f;
		public Action<Player, float> Cast;
		public Action<Character, Character, float> CastNpc;
		public bool Sustained;
		public float SustainMax;
		public float Radius;
		public bool RadiusOnSelf;
		public Rol Rol;
		private static readonly ModoLanzar[] ModosMantenidos = { ModoLanzar.Normal, ModoLanzar.AlInstante, ModoLanzar.SinApuntar, ModoLanzar.Segundo };
		private static readonly ModoLanzar[] ModosCargables = { ModoLanzar.Normal, ModoLanzar.ConClic, ModoLanzar.AlInstante, ModoLanzar.SinApuntar, ModoLanzar.Segundo, ModoLanzar.Mantener, ModoLanzar.Cargado };
		private static readonly ModoLanzar[] ModosSimples = { ModoLanzar.Normal, ModoLanzar.AlInstante, ModoLanzar.SinApuntar, ModoLanzar.Segundo };
		/// <summary>
		/// Starting at int.MinValue means the first Detalle call always builds the text.
		/// </summary>
		private int _detalleCoste = int.MinValue;
		private string _detalle;
		private string _detalleIdioma;

		public Spell() { Enfriamiento = 1f; Activacion = Activacion.Elegida; }

		public static string RolName(Rol r)
		{
			switch (r)
			{
				case Rol.Apoyo: return PRIRONOR.Core.I18n.Tr.Get("magia_support");
				case Rol.Defensivo: return PRIRONOR.Core.I18n.Tr.Get("magia_defensive");
				case Rol.Ofensivo: return PRIRONOR.Core.I18n.Tr.Get("magia_offensive");
			}
			return PRIRONOR.Core.I18n.Tr.Get("magia_utility");
		}

		public override string Familia => "magia";
		/// <summary>
		/// While levitation is active, "levitar" shows the translated "descender" name, falling
		/// back to Name.
		/// </summary>
		public override string Nombre => Id == "levitar" && Levitacion.Active ? PRIRONOR.Core.I18n.Tr.GetOr("magia_spell_descender", Name) : Name;
		public override string Descripcion => Description;
		public override Sprite Icono => Caster.SpellIcon(this);

		public override string Detalle(Player p)
		{
			float mana = CosteMana(p);
			if (mana <= 0f) return null;
			int m = Mathf.RoundToInt(mana);
			// Rebuilt only when the rounded cost or the language changes; costs of 12.4 and 12.6
			// round to 12 and 13, so moving between them rebuilds the text.
			if (m != _detalleCoste || _detalle == null || _detalleIdioma != PRIRONOR.Core.I18n.Tr.Current)
			{
				_detalleCoste = m; _detalleIdioma = PRIRONOR.Core.I18n.Tr.Current;
				_detalle = m + " " + PRIRONOR.Core.I18n.Tr.Get("core_mana_2");
			}
			return _detalle;
		}

		public override bool Conoce(Player p)
		{
			return p != null && Caster.Learned(p).Contains(this);
		}

		public override bool ValeCon(Player p)
		{
			return Focus.HasFocus(p);
		}

		public override float CosteMana(Player p)
		{
			// With no player, only the base Mana is known.
			if (p == null) return Mana;
			float coste = Caster.ManaCost(p, this);
			// A double spell costs 20% more (10 becomes 12); otherwise a second-cast spell uses
			// the configured multiplier. The no-recital multiplier then stacks on either result.
			if (Caster.EsDoble(this)) coste *= 1.2f;
			else if (Caster.CobraComoSegundo(this)) coste *= MTMagiaPlugin.CosteInstantaneoAlRecitar.Value;
			if (Caster.CobraSinRecitar(this)) coste *= MTMagiaPlugin.CosteSinRecitar.Value;
			return coste;
		}
		public override float CosteVida(Player p)
		{
			// With Vida 5, HealthFraction 0.1 and 200 maximum health, the cost is 25.
			return Vida + (p != null ? HealthFraction * p.GetMaxHealth() : 0f);
		}

		public bool Mueve { get { return Id == "paso_atras" || Id == "impulso_viento" || Id == "levitar"; } }

		public override ModoLanzar[] ModosPosibles()
		{
			if (Sustained) return ModosMantenidos;
			// A channelled spell gets the chargeable modes even when Chargeable is false.
			return Chargeable || Type == SpellType.Canalizado ? ModosCargables : ModosSimples;
		}

		protected override Activacion ComoSale(Player p)
		{
			// A spell that can go as a second cast always comes out instantly, whatever Modo says.
			if (Caster.PuedeComoSegundo(this)) return Activacion.Instantanea;
			switch (Modo)
			{
				case ModoLanzar.Segundo:
				case ModoLanzar.Mantener: return Activacion.Instantanea;
				case ModoLanzar.ConClic: return Activacion.Elegida;
			}
			return Caster.AlInstante(this) ? Activacion.Instantanea : Activacion.Elegida;
		}

		protected override string TextoEspera(int segundos) => PRIRONOR.Core.I18n.Tr.Get("magia_cooldown") + string.Format(": {0} s", segundos);

		protected override string AvisoEspera(int segundos) => null;

		protected override string TextoSinMana() => PRIRONOR.Core.I18n.Tr.Get("magia_not_enough_mana");
		protected override string TextoSinVida() => PRIRONOR.Core.I18n.Tr.Get("magia_not_enough_health");

		protected override bool Requisitos(Player p)
		{
			if (Caster.Instance == null || !Caster.CanTakeInput() || !Pergaminos.CanCast(p, this)) return false;
			// During an active cast, only spells allowed as a second cast pass.
			if (Caster.IsActiveCasting && !Caster.PuedeComoSegundo(this)) return false;
			if (Caster.EsSegundo(this)) return false;
			// Movement spells also need mobility not to be blocked.
			return !Mueve || !PRIRONOR.Core.Movilidad.AvisarSiBloqueada(p);
		}

		protected override bool PuedeAhora(Player p)
		{
			// A chosen activation passes without the exhaustion and affordability checks; an
			// instant one needs both.
			return ComoSale(p) == Activacion.Elegida || (!PRIRONOR.Core.Mana.Agotamiento.IsExhausted(p) && Alcanza(p, out _));
		}

		public override bool Usar(Player p)
		{
			// Levitando, volver a usarlo aterriza.
			if (Id == "levitar" && Levitacion.RecienParado) return true;
			if (Id == "levitar" && Levitacion.Active && p != null && !p.IsDead())
			{
				Levitacion.Stop(p, PRIRONOR.Core.I18n.Tr.Get("magia_land"));
				return true;
			}
			return base.Usar(p);
		}

		protected override bool Elegir(Player p)
		{
			CambiarOfensivo(p);
			return Caster.Instance != null && Caster.Instance.Choose(p, this, false);
		}

		protected override bool Salir(Player p)
		{
			if (Caster.Instance == null) return false;
			CambiarOfensivo(p);
			if (Caster.PuedeComoSegundo(this)) return Caster.Instance.LanzarComoSegundo(p, this);
			// In hold mode with a held key, casting is tied to that key.
			if (Modo == ModoLanzar.Mantener && TeclaMantenida != null) return Caster.Instance.EmpezarConTecla(p, this, TeclaMantenida);
			return Caster.Instance.LanzarYa(p, this);
		}

		/// Un conjuro ofensivo vacía las habilidades preparadas.
		private void CambiarOfensivo(Player p)
		{
			// Offensive spells clear the prepared list both when chosen and when cast.
			if (Rol == Rol.Ofensivo && p != null && Preparadas.Lista(p).Count > 0) Preparadas.Vaciar(p);
		}

		public override void Lanzar(Player p, bool conToki, Projectile flecha)
		{
			// Exceptions from the effect are logged, not passed on.
			try { Cast?.Invoke(p, Caster.Power(p, this)); }
			catch (Exception e) { MTMagiaPlugin.Log.LogError($"Error en {Id}: {e}"); }
		}

		protected override bool QueCobrar(Player p, out PRIRONOR.Core.Habilidades.CosteRules.Pago pago, out string porque)
		{
			pago = default;
			// Un clima propio en curso tiene que acabarse antes.
			if (Weather.EsClima(Id) && Weather.PropioRestante > 0f)
			{
				porque = PRIRONOR.Core.I18n.Tr.Get("magia_weather_active", Mathf.CeilToInt(Weather.PropioRestante));
				return false;
			}
			// Every one of these blocked states shows the same swimming message.
			if (Id == "impulso_viento" && (p.IsAttached() || p.IsSwimming() || p.IsEncumbered() || p.IsStaggering()
				|| p.InDodge() || p.GetSEMan().HaveStatusEffect("MT_Paralisis".GetStableHashCode())))
			{
				porque = PRIRONOR.Core.I18n.Tr.Get("magia_can_t_boost_while_swimming");
				return false;
			}
			float mana = CosteMana(p), vida = CosteVida(p);
			bool rico = p.GetSEMan().HaveStatusEffect("MT_SenorSangre".GetStableHashCode());
			// With MT_SenorSangre, missing eitr is allowed if health exceeds mana plus health cost
			// plus 1: with mana 20, health cost 5, eitr 10 and health 30, 30 > 26 passes.
			if (p.GetEitr() < mana && !(rico && p.GetHealth() > mana + vida + 1f))
			{ porque = TextoSinMana(); return false; }
			// Health has to exceed the health cost by more than 1.
			if (vida > 0f && p.GetHealth() <= vida + 1f)
			{ porque = TextoSinVida(); return false; }

			// The Pago flags only mana use; Cobrar computes the amounts again.
			pago = new PRIRONOR.Core.Habilidades.CosteRules.Pago { Mana = mana > 0f };
			porque = null;
			return true;
		}

		protected override void Cobrar(Player p, PRIRONOR.Core.Habilidades.CosteRules.Pago pago)
		{
			// Sin eitr bastante, el coste de mana se cobra en vida.
			float mana = CosteMana(p), vida = CosteVida(p);
			// Eitr is used whole or not at all: with mana cost 20, eitr 10 and health cost 5, no
			// eitr is spent and 25 health is taken.
			if (p.GetEitr() >= mana) p.UseEitr(mana);
			else vida += mana;
			if (vida > 0f) Herir(p, vida);
		}

		protected override string Estado(Player p)
		{
			float espera = PRIRONOR.Core.Habilidades.Esperas.Restante(p, this);
			if (espera > 0f) return TextoEspera(Mathf.CeilToInt(espera));
			float mana = CosteMana(p);
			// Cooldown is reported first. This check ignores the MT_SenorSangre health
			// alternative.
			if (mana > 0f && p != null && p.GetEitr() < mana) return TextoSinMana();
			return null;
		}

		// La opción del conjuro elegido sale resaltada en la rueda.
		public override RuedaOpcion Opcion(Player p)
		{
			RuedaOpcion opcion = base.Opcion(p);
			opcion.Resaltada = Caster.Elegido(p) == this;
			return opcion;
		}
	}
}
