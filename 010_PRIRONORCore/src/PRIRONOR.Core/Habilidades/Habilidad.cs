using System;
using System.Collections.Generic;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Rueda;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Core.Habilidades
{
    /// <summary>
    /// Una habilidad de MT (arte, técnica, hechizo, utilidad…): lo que cuesta, cómo sale y
    /// qué hace. El contrato común de uso es <see cref="Usar"/>: requisitos, espera,
    /// situación, pago y salida; cada familia cambia solo los pasos que necesita.
    /// </summary>
    public abstract class Habilidad
    {
        /// <summary>La tecla que disparó el uso en curso, si sigue pulsada (para las que se mantienen). La pone la barra.</summary>
        public static Func<bool> TeclaMantenida;

        /// <summary>¿Hay un hechizo ofensivo en marcha? (lo da el mod de magia). Mientras, no se cargan habilidades.</summary>
        public static Func<Player, bool> OfensivoMagiaEnMarcha;

        /// <summary>Id de la habilidad dentro de su familia.</summary>
        public string Clave { get; set; }
        public Activacion Activacion { get; set; } = Activacion.Preparada;
        /// <summary>El ataque que la suelta cuando va cargada.</summary>
        public Disparo Disparo { get; set; } = Disparo.GolpeOEstocada;
        public ModoToki ModoToki { get; set; } = ModoToki.Refuerzo;
        /// <summary>Costes base: Tōki (barra del Manto), maná (Eitr), estamina y vida.</summary>
        public float Toki { get; set; }
        public float Mana { get; set; }
        public float Estamina { get; set; }
        public float Vida { get; set; }
        /// <summary>Segundos de espera tras usarla.</summary>
        public float Enfriamiento { get; set; }
        /// <summary>Segundos que dura su efecto, si dura.</summary>
        public float Duracion { get; set; }
        public Color Color { get; set; } = Color.white;

        /// <summary>El código único en el catálogo: familia y clave.</summary>
        public string Codigo => Familia + "." + Clave;

        /// <summary>El modo de lanzar en vigor (el del jugador o el de fábrica).</summary>
        public ModoLanzar Modo => ModosLanzar.De(this);

        public virtual string Familia => "core";
        public abstract string Nombre { get; }
        public virtual string Descripcion => "";
        public virtual Sprite Icono => null;

        /// <summary>Una línea con lo que cuesta y cuánto espera.</summary>
        public virtual string Detalle(Player p) => Costes(p);

        public virtual bool Conoce(Player p) => p != null;

        /// <summary>¿Vale con lo que lleva en mano ahora?</summary>
        public virtual bool ValeCon(Player p) => true;

        public virtual float EnfriamientoPara(Player p) => Enfriamiento;
        public virtual float CosteToki(Player p) => Toki;
        public virtual float CosteMana(Player p) => Mana;
        public virtual float CosteEstamina(Player p) => Estamina;
        public virtual float CosteVida(Player p) => Vida;

        /// <summary>Los modos de lanzar que admite; null si el suyo es fijo.</summary>
        public virtual ModoLanzar[] ModosPosibles()
        {
            return Activacion == Activacion.Preparada ? ModosPreparada : null;
        }

        /// <summary>
        /// Shared by every instance: ModosPosibles always returns this same array.
        /// </summary>
        private static readonly ModoLanzar[] ModosPreparada = { ModoLanzar.Normal, ModoLanzar.AlInstante };

        /// <summary>Lo que hace al salir, ya pagada.</summary>
        public abstract void Lanzar(Player p, bool conToki, Projectile flecha);

        /// <summary>Cómo sale ahora, con su modo en vigor.</summary>
        public Activacion SaleAhora(Player p) => ComoSale(p);

        /// <summary>
        /// Usarla: la carga (preparada), la elige o la suelta, según cómo salga.
        /// Falso si no pudo (la barra lo marca como fallo).
        /// </summary>
        public virtual bool Usar(Player p)
        {
            // Requisitos shows its own warning, so a false result here needs no extra message.
            if (p == null || p.IsDead() || !Requisitos(p)) return false;
            Activacion como = ComoSale(p);
            // A loaded Preparada is unloaded before the wait and cost checks, so it can always be
            // taken back, even during its cooldown.
            if (como == Activacion.Preparada && Preparadas.Contiene(p, this))
            {
                // Volver a usarla la descarga.
                Preparadas.Quitar(p, this);
                Avisar(p, TextoDescargada());
                return true;
            }
            float espera = Esperas.Restante(p, this);
            if (espera > 0f)
            {
                // Rounds up, so 0.2 s left shows as 1.
                Avisar(p, AvisoEspera(Mathf.CeilToInt(espera)));
                return false;
            }
            if (!PuedeAhora(p)) return false;
            switch (como)
            {
                case Activacion.Preparada:
                    // For Preparada this only checks that the cost can be paid. Nothing is charged
                    // and no wait starts here.
                    if (!Alcanza(p, out string falta)) { Avisar(p, falta); return false; }
                    return Preparadas.Anadir(p, this);
                case Activacion.Elegida:
                    return Elegir(p);
                default:
                    return Salir(p);
            }
        }

        /// <summary>¿Puede pagarla ahora? Si no, por qué.</summary>
        public bool Alcanza(Player p, out string falta)
        {
            // The same check Pagar uses, so the state shown in the wheel matches what a payment
            // would decide.
            return QueCobrar(p, out _, out falta);
        }

        /// <summary>Cobra el uso y empieza su espera. <paramref name="porToki"/>: se pagó con el Manto.</summary>
        public bool Pagar(Player p, out bool porToki)
        {
            porToki = false;
            if (p == null) return false;
            // Checks again at payment time, because charges or costs may have changed since the
            // ability was loaded.
            if (!QueCobrar(p, out CosteRules.Pago pago, out string porque))
            {
                Avisar(p, porque);
                return false;
            }
            Cobrar(p, pago);
            porToki = pago.Toki;
            // AlPagar runs before the wait starts, so anything it trains is in place before
            // EnfriamientoPara is read.
            AlPagar(p, porToki);
            // The wait starts only after a successful charge.
            Esperas.Empezar(p, this);
            return true;
        }

        /// <summary>El aviso al quedar cargada (estocada: la soltará el ataque secundario).</summary>
        public string AvisoAlCargar(bool estocada) => TextoCargada(estocada);

        /// <summary>Sus costes en una línea (Tōki, maná, estamina, vida y espera).</summary>
        public string Costes(Player p)
        {
            var partes = new List<string>();
            float toki = CosteToki(p), mana = CosteMana(p), estamina = CosteEstamina(p), vida = CosteVida(p);
            float espera = EnfriamientoPara(p);
            if (toki > 0f) partes.Add(Tr.Get("core_hab_cost_toki", toki));
            if (mana > 0f) partes.Add(Tr.Get("core_hab_cost_mana", mana));
            if (estamina > 0f) partes.Add(Tr.Get("core_hab_cost_stamina", estamina));
            if (vida > 0f) partes.Add(Tr.Get("core_hab_cost_health", vida));
            if (espera > 0f) partes.Add(Tr.Get("core_hab_cost_cooldown", espera));
            return string.Join(" · ", partes);
        }

        /// <summary>La opción de la rueda y de la barra: nombre, icono, estado y espera.</summary>
        public virtual RuedaOpcion Opcion(Player p)
        {
            // With no player, the state is null and the option shows as available.
            string estado = p != null ? Estado(p) : null;
            return new RuedaOpcion
            {
                Nombre = Nombre,
                Detalle = Detalle(p),
                Estado = estado,
                Icono = Icono,
                Disponible = estado == null && (p == null || ValeCon(p)),
                Resaltada = p != null && Preparadas.Contiene(p, this),
                Espera = p != null ? Esperas.Fraccion(p, this) : 0f,
                Color = Color,
                Dato = this
            };
        }

        // ---- Los pasos del uso, para cambiar por familia ----

        /// <summary>Cómo sale: el modo del jugador manda sobre su activación.</summary>
        protected virtual Activacion ComoSale(Player p)
        {
            // AlInstante and ConClic override the ability's own Activacion. Any other mode keeps
            // it.
            switch (Modo)
            {
                case ModoLanzar.AlInstante: return Activacion.Instantanea;
                case ModoLanzar.ConClic: return Activacion.Elegida;
                default: return Activacion;
            }
        }

        /// <summary>Lo que hace falta para usarla (conocerla y llevar con qué); avisa si no.</summary>
        protected virtual bool Requisitos(Player p)
        {
            if (!Conoce(p)) { Avisar(p, Tr.Get("core_hab_unknown", Nombre)); return false; }
            if (!ValeCon(p)) { Avisar(p, TextoSinArma()); return false; }
            return true;
        }

        /// <summary>¿La situación de ahora lo permite? (en el aire, nadando…).</summary>
        protected virtual bool PuedeAhora(Player p) => true;

        /// <summary>Qué se cobraría ahora, o por qué no se puede.</summary>
        protected virtual bool QueCobrar(Player p, out CosteRules.Pago pago, out string porque)
        {
            float toki = CosteToki(p), mana = CosteMana(p), estamina = CosteEstamina(p), vida = CosteVida(p);
            // The Manto charge must cover the cost times the multiplier. For example, a cost of 10
            // with a multiplier of 1.5 needs a charge of 15. With no Tōki cost this is always
            // false.
            bool mantoAlcanza = toki > 0f && Manto.Active && Manto.Charge >= toki * Manto.CostMultiplier(p);
            if (!CosteRules.Elegir(ModoToki, toki, mana, mantoAlcanza, out pago)) { porque = TextoSinManto(); return false; }
            // Eitr is checked only when maná will be charged, so OMana paid by the Manto skips the
            // check.
            if (pago.Mana && p.GetEitr() < mana) { porque = TextoSinMana(); return false; }
            if (estamina > 0f && p.GetStamina() < estamina) { porque = TextoSinEstamina(); return false; }
            // Health must be more than the cost plus 1. With a cost of 20, health 21 is refused
            // and 21.5 is allowed.
            if (vida > 0f && p.GetHealth() <= vida + 1f) { porque = TextoSinVida(); return false; }
            porque = null;
            return true;
        }

        /// <summary>Cobra lo decidido.</summary>
        protected virtual void Cobrar(Player p, CosteRules.Pago pago)
        {
            // Costs are read again here, not carried over from QueCobrar.
            if (pago.Toki) Manto.Spend(p, CosteToki(p), true);
            if (pago.Mana) p.UseEitr(CosteMana(p));
            float estamina = CosteEstamina(p);
            if (estamina > 0f) p.UseStamina(estamina);
            float vida = CosteVida(p);
            if (vida > 0f) Herir(p, vida);
        }

        /// <summary>Tras pagar (entrenar lo que toque).</summary>
        protected virtual void AlPagar(Player p, bool conToki) { }

        /// <summary>Elegida: queda escogida para soltarla después. Por defecto sale ya.</summary>
        protected virtual bool Elegir(Player p) => Salir(p);

        /// <summary>Sale ya: paga y se lanza. Con Tōki por segundo, el Manto lo sigue pagando mientras está abierta.</summary>
        protected virtual bool Salir(Player p)
        {
            // Lanzar runs only after a successful payment.
            if (!Pagar(p, out bool porToki)) return false;
            Lanzar(p, porToki, null);
            // The per-second charge starts only when this use was paid with the Manto. The
            // coroutine runs on the player object.
            if (ModoToki == ModoToki.PorSegundo && porToki) p.StartCoroutine(PagarCadaSegundo(p));
            return true;
        }

        /// <summary>¿Sigue abierto su efecto? (lo que se paga por segundo).</summary>
        protected virtual bool Abierta(Player p) => false;

        /// <summary>Cierra su efecto antes de tiempo: el Manto ya no lo paga.</summary>
        protected virtual void Cerrar(Player p) { }

        /// <summary>Cada segundo abierta cobra su Tōki del Manto; si ya no alcanza, se cierra.</summary>
        private System.Collections.IEnumerator PagarCadaSegundo(Player p)
        {
            while (true)
            {
                // The first per-second charge comes one second after launch, because the initial
                // payment covers the first second.
                yield return new WaitForSeconds(1f);
                // Stops without closing anything once the effect has ended on its own or the
                // player is gone.
                if (p == null || !Abierta(p)) yield break;
                float toki = CosteToki(p);
                bool mantoAlcanza = Manto.Active && Manto.Charge >= toki * Manto.CostMultiplier(p);
                // Mana is passed as 0, so only the Manto counts. With PorSegundo, Elegir fails
                // exactly when the Manto falls short, and then the effect is closed.
                if (!CosteRules.Elegir(ModoToki, toki, 0f, mantoAlcanza, out _)) { Cerrar(p); yield break; }
                Manto.Spend(p, toki, true);
            }
        }

        /// <summary>Por qué no está lista ahora (espera o coste), o null si lo está.</summary>
        protected virtual string Estado(Player p)
        {
            float espera = Esperas.Restante(p, this);
            if (espera > 0f) return TextoEspera(Mathf.CeilToInt(espera));
            // A running wait takes precedence over a missing cost.
            return Alcanza(p, out string falta) ? null : falta;
        }

        // ---- Textos ----

        protected virtual string TextoEspera(int segundos) => Tr.Get("core_hab_cooldown", Nombre, segundos);
        /// <summary>El aviso al intentarla en espera; null para callar.</summary>
        protected virtual string AvisoEspera(int segundos) => TextoEspera(segundos);
        protected virtual string TextoSinMana() => Tr.Get("core_hab_no_mana", Nombre);
        protected virtual string TextoSinEstamina() => Tr.Get("core_hab_no_stamina", Nombre);
        protected virtual string TextoSinVida() => Tr.Get("core_hab_no_health", Nombre);
        protected virtual string TextoSinManto() => Tr.Get("core_hab_need_mantle", Nombre);
        protected virtual string TextoSinArma() => Tr.Get("core_hab_need_weapon", Nombre);
        protected virtual string TextoCargada(bool conBotonCentral)
            => Tr.Get(conBotonCentral ? "core_hab_charged_thrust" : "core_hab_charged", Nombre);
        protected virtual string TextoDescargada() => Tr.Get("core_hab_uncharged", Nombre);

        /// <summary>Un aviso arriba a la izquierda al jugador; nada si no hay texto.</summary>
        protected static void Avisar(Player p, string texto)
        {
            // A null or empty text is silent, which lets AvisoEspera return null to mute the
            // warning.
            if (p == null || string.IsNullOrEmpty(texto)) return;
            p.Message(MessageHud.MessageType.TopLeft, texto);
        }

        /// <summary>Cobra vida sin matar: deja al menos 1.</summary>
        protected static void Herir(Player p, float vida)
        {
            if (p == null || vida <= 0f) return;
            // Never kills. For example, 30 health with a cost of 50 leaves 1.
            p.SetHealth(Mathf.Max(1f, p.GetHealth() - vida));
        }
    }
}
