using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PRIRONOR.Core.Touki
{
    /// El grito. La onda se adelanta hasta su longitud en ViajeOnda segundos; radio,
    /// duración y espera mejoran con el nivel por encima del de aprendizaje.
    public static class GritoRules
    {
        public const float NivelAprende = 5f;
        public const float NivelMax = 10f;
        public const float CosteToki = 15f;
        public const float CosteMana = 25f;
        public const float ViajeOnda = 0.65f; //s a toda su longitud
        public const float MaxJugador = 1.5f; //incomodar sin fijar

        /// <summary>
        /// The front grows linearly and is clamped; radius 8 at 0.325 s reaches 4.
        /// </summary>
        public static float FrenteOnda(float radio, float segundos) =>
            radio * Math.Min(1f, Math.Max(0f, segundos / ViajeOnda));
        //Nivel del grito: el mayor entre el Toki y el Control escalado.
        public static float Nivel(int toki, float control) =>
            Math.Min(NivelMax, Math.Max(0f, Math.Max(toki, control / NivelMax)));
        public static bool Conoce(float nivel) => nivel >= NivelAprende;
        /// <summary>
        /// Bonuses grow only from level 5 to 10. Level 7 gives radius 9.6, duration 3.1 and wait
        /// 39; level 10 gives 12, 4 and 30.
        /// </summary>
        private static float Sobre(float nivel) => Math.Min(5f, Math.Max(0f, nivel - NivelAprende));
        public static float Radio(float nivel) => 8f + 0.8f * Sobre(nivel);
        public static float Duracion(float nivel) => 2.5f + 0.3f * Sobre(nivel);
        public static float Espera(float nivel) => 45f - 3f * Sobre(nivel);
    }

    /// Hitos del Toki: Natural, Reflejo y Maestría. Cada uno pide un nivel de Toki
    /// y un progreso acumulado.
    public static class Hitos
    {
        private const string Prefix = "PRIRONOR.Core.Hito.";

        public static string Name(Hito h) => h == Hito.Natural
            ? PRIRONOR.Core.I18n.Tr.Get("core_natural_toki") : h == Hito.Reflejo ? PRIRONOR.Core.I18n.Tr.Get("core_reflex")
            : PRIRONOR.Core.I18n.Tr.Get("core_mastery_2");

        /// <summary>
        /// Indexed by (int)Hito, so the enum order Natural, Reflejo, Maestria must match 4, 7, 10.
        /// </summary>
        private static readonly int[] Levels = { 4, 7, 10 };
        public static int NivelRequerido(Hito h) => Levels[(int)h];

        public static float Needed(Hito h)
        {
            switch (h)
            {
                // Natural is tracked in seconds (minutes × 60); the others use raw counts.
                case Hito.Natural: return CoreConfig.HitoNaturalMinutos.Value * 60f;
                case Hito.Reflejo: return CoreConfig.HitoReflejoGolpes.Value;
                default: return CoreConfig.HitoMaestriaDano.Value;
            }
        }

        public static float Progress(Player p, Hito h)
        {
            if (p.m_customData.TryGetValue(Prefix + h, out var raw) &&
                float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return v;
            return 0f;
        }

        public static bool Unlocked(Player p, Hito h)
        {
            if (p == null) return false;
            return ToukiRules.Level(p) >= Levels[(int)h] && Progress(p, h) >= Needed(h);
        }

        /// Suma progreso hasta el tope; avisa al cruzar el 80% y al completarse.
        public static void Add(Player p, Hito h, float amount)
        {
            if (p == null || amount <= 0f || !ToukiState.IsAwakened(p)) return;
            float cur = Progress(p, h), needed = Needed(h);
            if (cur >= needed) return;
            float val = Mathf.Min(needed, cur + amount);
            p.m_customData[Prefix + h] = val.ToString("0.##", CultureInfo.InvariantCulture);
            // With needed 100 and cur 70, adding 15 gives the hint. Adding 40 reaches 100 and only
            // announces.
            if (cur < needed * 0.8f && val >= needed * 0.8f && val < needed) //un aviso por cruzar, no por punto
                p.Message(MessageHud.MessageType.TopLeft, Hint(h));
            // Announce also checks the level. If the level is short, no flag is set and
            // AnnounceAll can retry later.
            if (val >= needed) Announce(p, h);
        }

        private static string Hint(Hito h) => h == Hito.Natural ? PRIRONOR.Core.I18n.Tr.Get("core_toki_begins_stay_body")
            : h == Hito.Reflejo ? PRIRONOR.Core.I18n.Tr.Get("core_feel_body_almost_reacting_on") : PRIRONOR.Core.I18n.Tr.Get("core_every_blow_absorb_teaches_more");

        /// El aviso y el asiento del Diario: uno por hito, y solo si está desbloqueado.
        public static void Announce(Player p, Hito h)
        {
            string flag = Prefix + h + ".Avisado";
            // The flag is stored in the player's data, so the message and the Diario entry happen
            // once per character.
            if (!Unlocked(p, h) || p.m_customData.ContainsKey(flag)) return;
            p.m_customData[flag] = "1";
            string msg = h == Hito.Natural ? PRIRONOR.Core.I18n.Tr.Get("core_toki_no_longer_leaves")
                : h == Hito.Reflejo ? PRIRONOR.Core.I18n.Tr.Get("core_body_reacts_on_its_own") : PRIRONOR.Core.I18n.Tr.Get("core_have_mastered_body_toki");
            p.Message(MessageHud.MessageType.Center, msg);
            Diario.EventosCore.Hito(p, h);
        }

        public static void AnnounceAll(Player p)
        {
            foreach (Hito h in Enum.GetValues(typeof(Hito)))
                Announce(p, h);
        }

        /// Lo que falta, en la medida que te importa (minutos, golpes, daño).
        public static string Describe(Player p, Hito h)
        {
            float cur = Progress(p, h), needed = Needed(h);
            string val = h == Hito.Natural ? $"{cur / 60f:0}/{needed / 60f:0} " + PRIRONOR.Core.I18n.Tr.Get("core_min_with_mantle")
                : h == Hito.Reflejo ? $"{cur:0}/{needed:0} " + PRIRONOR.Core.I18n.Tr.Get("core_blows_survived")
                : $"{cur:0}/{needed:0} " + PRIRONOR.Core.I18n.Tr.Get("core_damage_cushioned");
            // Shown whenever Unlocked is false, even if the level is already met.
            string estado = Unlocked(p, h) ? "✔ " + PRIRONOR.Core.I18n.Tr.Get("core_unlocked") : PRIRONOR.Core.I18n.Tr.Get("core_lv") + $" {Levels[(int)h]} + {val}";
            return Name(h) + ": " + estado;
        }
    }

    /// El Manto del Toki: activo = cobertura entera, coste en Eitr; inactivo
    /// = reserva pasiva y, con el Reflejo, la armadura que esquiva por sí sola.
    public static class Manto
    {
        public static bool Active { get; private set; }
        public static float Apagando { get; set; } //animación del retraerse (solo visual)
        public static float Charge { get; private set; }
        // Encendido: la espera de recarga; apagado: la fatiga.
        public static float Espera => Active
            ? Fraccion(_recargaHasta, _recargaDur) : Fraccion(_fatigaHasta, _fatigaDur);
        public static float EsperaSegundos =>
            Mathf.Max(0f, (Active ? _recargaHasta : _fatigaHasta) - Time.time);

        /// <summary>
        /// Remaining fraction from 1 down to 0, with dur floored at 0.01.
        /// </summary>
        private static float Fraccion(float hasta, float dur) => hasta <= Time.time ? 0f
            : Mathf.Clamp01((hasta - Time.time) / Mathf.Max(0.01f, dur));
        private static float _fatigaHasta = -1f; //fin de la fatiga tras apagar o agotar el manto
        private static float _recargaHasta = -1f; //espera entre activaciones
        private static float _fatigaDur = 1f, _recargaDur = 1f; //base de cada % (la barra gira sobre ella)
        private static float _oleadaHasta = -1f;

        private static void Fatigar(float segundos)
        {
            _fatigaDur = Mathf.Max(0.1f, segundos); //con tope mínimo: la escala jamás divide entre nada
            _fatigaHasta = Time.time + _fatigaDur;
        }

        private static float _encendidoDesde;

        // Al apagar, la fatiga crece con el tiempo que estuvo encendido.
        private static float FatigaAlApagar() => Mathf.Clamp(
            (Time.time - _encendidoDesde) * CoreConfig.FatigaFraccion.Value,
            CoreConfig.Fatiga.Value, Mathf.Max(CoreConfig.Fatiga.Value, CoreConfig.FatigaMax.Value));

        /// Duración del Manto encendido según el nivel. «Huyendo»: se gasta más rápido.
        public static float Duracion(Player p) => Mathf.Lerp(
            CoreConfig.DuracionNv1.Value, CoreConfig.DuracionNv10.Value, (ToukiRules.Level(p) - 1) / 9f);

        /// <summary>
        /// The full bar drains over Duracion, or over a shorter time when fleeing. The drain time
        /// is never under 5 s and the fleeing factor never under 0.05. Duracion 60 with
        /// DuracionHuyendo 0.5 empties in 30 s.
        /// </summary>
        public static float GastoPorSegundo(Player p, bool huyendo) =>
            MaxCharge(p) / Mathf.Max(5f, Duracion(p) * (huyendo
                ? Mathf.Max(0.05f, CoreConfig.DuracionHuyendo.Value) : 1f));

        /// Cierto mientras el Manto toma Eitr para llenar su barra.
        public static bool Transferring { get; private set; }

        /// La barra crece con el Eitr máximo y el nivel de Toki; la oleada la amplía.
        public static float MaxCharge(Player p)
        {
            int lvl = ToukiRules.Level(p);
            // Level 0 or below has no bar at all.
            if (lvl <= 0) return 0f;
            float basecap = p.GetMaxEitr() * (CoreConfig.BarraBase.Value + lvl * CoreConfig.BarraPorNivel.Value);
            // At level 6 the surge raises the cap by 20%.
            return EnOleada ? basecap * (1f + OleadaMaximo(lvl)) : basecap;
        }

        public static bool EnOleada => Active && Time.time < _oleadaHasta;

        /// La oleada al encender: relleno regalado, plus de máximo y duración, según el nivel.
        public static float OleadaRelleno(int nivel) => nivel >= 4
            ? Mathf.Min(0.3f, 0.2f + 0.025f * (nivel - 4))
            : 0.04f + 0.02f * Mathf.Max(nivel, 1);

        /// <summary>
        /// Nothing below level 4. Level 4 gives 0.15, rising to the 0.3 cap at level 10.
        /// </summary>
        public static float OleadaMaximo(int nivel) => nivel >= 4
            ? Mathf.Min(0.3f, 0.15f + 0.025f * (nivel - 4)) : 0f;

        /// <summary>
        /// 18 s at level 4 and 30 s from level 10 on; 8 s below level 4.
        /// </summary>
        public static float OleadaSegundos(int nivel) => nivel >= 4
            ? 18f + 2f * (Mathf.Min(nivel, 10) - 4) : 8f;

        /// Al acabarse la oleada, el plus se cierra y la carga se recorta al máximo normal.
        public static void TickOleada(Player p)
        {
            // Runs once after the surge ends, cutting any excess charge back to the normal cap.
            if (!Active || _oleadaHasta < 0f || Time.time < _oleadaHasta) return;
            _oleadaHasta = -1f; //se dispara una vez
            float cap = MaxCharge(p);
            if (Charge > cap) Charge = cap;
        }

        /// Control: lo que hace ligero el manto —transferencia y sostenerlo.
        public static float CostMultiplier(Player p)
        {
            float f = p.GetSkillLevel(MTSkills.Control) / 100f;
            // With ControlMaxReduccion 0.5, Control 100 halves costs. The 0.85 exponent makes
            // early levels count more; Control 50 gives about 0.72.
            return 1f - CoreConfig.ControlMaxReduccion.Value * Mathf.Pow(f, 0.85f);
        }

        private static float TransferLoss(Player p) => Hitos.Unlocked(p, Hito.Maestria)
            ? 0f : CoreConfig.PerdidaTransferencia.Value * CostMultiplier(p); //Maestría: transfieres sin pérdida

        /// Rellena la barra del Manto encendido hasta su máximo; devuelve lo que cupo.
        public static float Rellenar(Player p, float cantidad)
        {
            if (!Active || p == null || cantidad <= 0f) return 0f;
            // Never fills past MaxCharge. The return value lets the caller keep what did not fit.
            float hueco = Mathf.Min(cantidad, Mathf.Max(0f, MaxCharge(p) - Charge));
            Charge += hueco;
            return hueco;
        }

        /// Transferir Eitr a la barra del Manto. No permite dejarse a cero.
        public static void ChargeUp(Player p)
        {
            if (!ToukiState.IsAwakened(p))
            { p.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get("core_toki_has_not_awakened")); return; }
            if (Mana.Agotamiento.IsExhausted(p))
            { p.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get("core_are_too_exhausted_use_t")); return; }
            // When off, the fatigue timer gates ignition; when on, the recharge timer gates
            // topping up.
            if (!Active && Time.time < _fatigaHasta)
            { p.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get("core_toki_fatigue", Mathf.CeilToInt(_fatigaHasta - Time.time))); return; }
            if (Active && Time.time < _recargaHasta)
            { p.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get("core_toki_recharge_wait", Mathf.CeilToInt(_recargaHasta - Time.time))); return; }
            float costo = CoreConfig.CostoActivar.Value * CostMultiplier(p) * (Active ? 0.5f : 1f); //ignición ligera, y a medio coste si ya lucía
            // Ignition needs at least costo + 2 Eitr: one stays untouched and one is margin. For
            // example, costo 10 needs Eitr of 12 or more.
            if (!Active && p.GetEitr() - 1f < costo + 1f)
            { p.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get("core_need_mana_ignite_mantle", costo + 2f)); return; }
            float hueco = MaxCharge(p) - Charge;
            float loss = 1f - TransferLoss(p);
            // Spends the smaller of two amounts: what fills the gap after transfer loss, or what
            // still leaves 1 Eitr once ignition is paid. With a gap of 40 and loss factor 0.8,
            // filling takes 50 Eitr.
            float cost = Mathf.Min(hueco / loss, p.GetEitr() - 1f - costo);
            // Below half a point nothing is spent or paid. A Manto that is already on fails
            // silently.
            if (cost <= 0.5f)
            { if (!Active) p.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get("core_not_enough_mana_cover_yourself")); return; }
            if (costo > 0f) p.UseEitr(costo); //el encendido paga lo suyo y se va
            // The flag is true only around this one UseEitr call, so code reacting to Eitr use can
            // tell the transfer apart.
            Transferring = true;
            p.UseEitr(cost);
            Transferring = false;
            Charge += cost * loss;
            _recargaDur = Mathf.Max(0.1f, CoreConfig.EsperaRecarga.Value);
            _recargaHasta = Time.time + _recargaDur;
            if (!Active)
            {
                Active = true;
                _encendidoDesde = Time.time;
                RugidoToki.Rugir(p);
                p.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get("core_toki_mantle") + $"  (−{costo + cost:0} " + PRIRONOR.Core.I18n.Tr.Get("core_mana_2") + ")");
                int nv = ToukiRules.Level(p);
                float cap = MaxCharge(p);
                // Active is already true but _oleadaHasta still holds its old value here, so this
                // cap is the normal maximum. The gift is a share of the normal bar, while the
                // clamp two lines down already sees the enlarged surge cap.
                _oleadaHasta = Time.time + OleadaSegundos(nv);
                float regalo = cap * OleadaRelleno(nv);
                Charge = Mathf.Min(Charge + regalo, MaxCharge(p));
                p.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get("core_toki_surge",
                    Mathf.RoundToInt(OleadaRelleno(nv) * 100f),
                    Mathf.RoundToInt(OleadaMaximo(nv) * 100f), Mathf.RoundToInt(OleadaSegundos(nv))));
            }
        }

        public static void TurnOff(Player p, bool silent = false)
        {
            if (!Active && Charge <= 0f) return;
            // The remaining charge comes back as Eitr at the smaller of DevolucionMax and 1 −
            // loss.
            if (p != null && Charge > 0f)
                p.AddEitr(Charge * Mathf.Min(CoreConfig.DevolucionMax.Value, 1f - TransferLoss(p)));
            Charge = 0f;
            // Only an active Manto causes fatigue. Clearing leftover charge while off does not.
            if (Active) Fatigar(FatigaAlApagar());
            Active = false;
            _oleadaHasta = -1f;
            if (!silent && p != null)
                p.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get("core_mantle_off"));
        }

        /// El Manto cubre el coste mientras la Barra aguante. Si es esfuerzo, entrena
        /// Reserva y Control con lo gastado.
        public static float Spend(Player p, float baseCost, bool isEffort)
        {
            if (!Active || baseCost <= 0f) return 0f;
            //Control: gastar más eficiente; nunca más de lo que queda en la barra.
            float cost = Mathf.Min(baseCost * CostMultiplier(p), Charge);
            Charge -= cost;
            if (isEffort && cost > 0f)
            {
                // Reserva gains cost / ManaPorPuntoDeExperiencia, and Control half that.
                p.RaiseSkill(MTSkills.Reserva, cost / CoreConfig.ManaPorPuntoDeExperiencia.Value);
                p.RaiseSkill(MTSkills.Control, cost / (CoreConfig.ManaPorPuntoDeExperiencia.Value * 2f));
            }
            // Anything at or below 0.01 counts as empty. Depletion uses the fixed FatigaVaciado,
            // not the time it was on.
            if (Charge <= 0.01f)
            {
                Charge = 0f;
                Active = false;
                Fatigar(CoreConfig.FatigaVaciado.Value); //se acabó de verdad: peor que el apagón voluntario
                p.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get("core_toki_mantle_depleted"));
            }
            return cost;
        }

        /// Cobertura: con el Manto, entera; sin él, una parte si el Toki ya es Natural.
        public static float Factor(Player p) => Active ? 1f
            : (CoreConfig.ToukiNaturalActivo.Value && Hitos.Unlocked(p, Hito.Natural) ? 0.25f : 0f);

        /// Reserva pasiva: con el Toki Natural, una fracción; con la Maestría, algo menor.
        public static float NaturalReserve(Player p)
        {
            int nv = ToukiRules.Level(p);
            if (!CoreConfig.ToukiNaturalActivo.Value || !Hitos.Unlocked(p, Hito.Natural)) return 0f;
            return Hitos.Unlocked(p, Hito.Maestria) ? 0.07f : 0.1f;
        }

        /// El 'Manto Reflejo': con el Reflejo, sin Manto encendido y sin coste, la
        /// armadura esquiva por sí sola un golpe cada tanto (más a menudo con la Maestría).
        public static bool TryReflex(Player p)
        {
            int nv = ToukiRules.Level(p);
            if (!CoreConfig.ReflejoActivo.Value || Active || !Hitos.Unlocked(p, Hito.Reflejo)) return false;
            // One free reflex every 60 s, or 30 s with Maestria. The timer restarts only when a
            // reflex fires.
            float cd = Hitos.Unlocked(p, Hito.Maestria) ? 30f : 60f;
            if (Time.time - _lastReflex < cd) return false;
            _lastReflex = Time.time;
            return true;
        }
        private static float _lastReflex = -9999f;

        /// Entrena el Dominio. Laplace lo multiplica; por encima del tope del cuerpo
        /// pesa mucho menos.
        public static void TrainDominio(Player p, float amount)
        {
            float dom = p.GetSkillLevel(MTSkills.Dominio);
            if (Mana.Talento.IsLaplace(p)) amount *= CoreConfig.LaplaceTokiMult.Value;
            // The Laplace multiplier applies first. The quarter rate applies once the level from
            // Dominio already exceeds the body cap.
            if (ToukiRules.LevelFromDominio(dom) > ToukiRules.BodyCap(BodyLevel.Compute(p).Total))
                amount *= 0.25f;
            p.RaiseSkill(MTSkills.Dominio, amount);
        }

        public static void ResetForNewSession()
        {
            // Fatigue, recharge and reflex timers are left untouched.
            Active = false;
            Charge = 0f;
            _oleadaHasta = -1f;
        }
    }

    /// Matemática pura del entreno físico: esfuerzo, aguante, sueño y comida.
    public static class PhysicalTrainingRules
    {
        //trasnochar achica el Esfuerzo del día; la primera noche sin dormir aún no castiga.
        private static readonly float[] EsfuerzoTrasnochado = { 1f, 1f, 0.6f, 0.35f, 0.2f, 0.1f };

        /// <summary>
        /// A 1 s sample over 30 m is rejected, as is any gap over 2 s or any move under 5 cm.
        /// </summary>
        public static bool ValidMovement(float distance, float seconds) =>
            seconds > 0f && seconds <= 2f && distance >= 0.05f && distance <= 25f * seconds;

        /// <summary>
        /// previous is the carried fraction, clamped to 0–1; addition is capped at 10. With 0.7 and
        /// 1.6 it returns 2 and keeps 0.3.
        /// </summary>
        public static int Accumulate(float previous, float addition, out float remainder)
        {
            if (float.IsNaN(previous) || float.IsInfinity(previous)) previous = 0f;
            previous = Math.Max(0f, Math.Min(1f, previous));
            if (float.IsNaN(addition) || float.IsInfinity(addition) || addition < 0f) addition = 0f;
            float total = previous + Math.Min(10f, addition);
            int whole = (int)Math.Floor(total);
            remainder = total - whole;
            return whole;
        }

        public static float StaminaGain(float trained, float max, float today, float dailyMax, float speed)
        {
            if (max <= 0f || speed <= 0f || trained >= max || today >= dailyMax) return 0f;
            float step = max / 10f;
            // The factor falls from 1.5 steps untrained to 0.2 steps at max. Max 50, trained 25,
            // speed 1 gives 4.25, then the daily and max limits apply.
            float curve = (1.5f - 1.3f * Math.Max(0f, Math.Min(1f, trained / max))) * step * speed;
            return Math.Max(0f, Math.Min(curve, Math.Min(max - trained, dailyMax - today)));
        }

        /// El esfuerzo se convierte según «conversion» y se debilita con lo que ya está entrenado.
        public static float NightlyGain(float effort, float trained, float max, float conversion, float mult)
        {
            if (max <= 0f || conversion <= 0f || mult <= 0f || trained >= max ||
                float.IsNaN(effort) || effort <= 0f) return 0f;
            float ratio = Math.Max(0f, Math.Min(1f, trained / max));
            // Up to 80% weaker near max. Effort 300, conversion 100, mult 1 at half trained gives
            // 1.8.
            float raw = effort / conversion * mult * (1f - 0.8f * ratio);
            return Math.Max(0f, Math.Min(raw, max - trained));
        }

        public static float AguanteCurve(float level, float max, float exponent)
        {
            float ratio = Math.Max(0f, Math.Min(1f, level / 100f));
            // Exponent floored at 0.1. Level 50 with exponent 2 gives a quarter of max.
            return max * (float)Math.Pow(ratio, Math.Max(0.1f, exponent));
        }

        /// <summary>
        /// Never below 0.25. With 0.2 per night, 3 nights give 0.4 and 5 nights give 0.25.
        /// </summary>
        public static float SleepPenalty(int nightsMissed, float perNight) =>
            Math.Max(0.25f, 1f - Math.Max(0, nightsMissed) * Math.Max(0f, perNight));

        /// <summary>
        /// Negative counts read as 0; five or more missed nights use 0.1.
        /// </summary>
        public static float TiredEffortMult(int nightsMissed) =>
            EsfuerzoTrasnochado[Math.Min(Math.Max(0, nightsMissed), EsfuerzoTrasnochado.Length - 1)];

        /// Toki salvaje: el Esfuerzo de la noche da un nivel más cada tanto.
        public static int TokiLevelsTonight(int basePerNight, float effort, float perExtraLevel) =>
            Math.Max(1, basePerNight) + (perExtraLevel > 0f && effort > 0f
                ? (int)Math.Floor(effort / perExtraLevel) : 0);

        /// Toki salvaje: por qué no se asimila al dormir (0 = nada lo impide).
        public static int AssimilateBlock(float effort, float minEffort, int savedLevel,
            int restFromLevel, int nightsSinceRise)
        {
            if (minEffort > 0f && effort < minEffort) return 1; //poco esfuerzo
            // Resting is needed at or above restFromLevel until two nights have passed since the
            // last rise. Low effort is reported first.
            if (restFromLevel > 0 && savedLevel >= restFromLevel && nightsSinceRise < 2) return 2;
            return 0;
        }

        /// <summary>
        /// A goal of 0 or below counts as complete.
        /// </summary>
        public static float AwakenProgress(float meter, float goal) =>
            goal <= 0f ? 1f : Math.Min(1f, Math.Max(0f, meter / goal));

        public static float FoodMult(int foods) => foods < 1 ? 0.15f : 1f;

        /// <summary>
        /// Whole day lengths since rest; 2.5 days gives 2.
        /// </summary>
        public static int NightsMissed(double secondsSinceRest, float dayLength) =>
            dayLength <= 0f || secondsSinceRest <= 0d ? 0
                : (int)Math.Floor(secondsSinceRest / dayLength);
    }
}
