/*
 * Declares the names of the magic status effects, maps an oil type to one of four oil effect
 * names, and registers each effect class with MagicSE under its name, localized name and tooltip
 * tokens, duration and icon. The other patches find an active effect by hashing one of these
 * strings with GetStableHashCode. For example, the paralysis patch hashes Paralisis, and the
 * lifesteal patch hashes Senor. RegisterAll and Aceite index into Aceites, which is declared below
 * them. As a static readonly field, it is set before either method can run.
 */
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>Nombres de los efectos mágicos y su registro.</summary>
    public static class MagicEffects
    {
        /// <summary>
        /// Each value is the registered effect name. Other code hashes the string to find the
        /// effect, so editing a value also changes which effect is matched there.
        /// </summary>
        public const string EspirituGuia = "MT_EspirituGuiaSE";
        public const string PielPiedraSE = "MT_PielPiedra";
        public const string ExpulsionMk = "MT_ExpulsionMk";
        public const string ImpulsoViento = "MT_ImpulsoViento", ImpulsoCarrera = "MT_ImpulsoCarrera";
        public const string CaidaTierra = "MT_CaidaTierra";
        public const string Escudo = "MT_EscudoMagico";
        /// <summary>
        /// Paralisis is checked by the StartAttack prefix. While it is active, the humanoid's
        /// attack start is refused and returns false.
        /// </summary>
        public const string Lento = "MT_Lento", Paralisis = "MT_Paralisis", Recitando = "MT_Recitando";
        public const string PasoViento = "MT_PasoViento";
        public const string Aligerar = "MT_Aligerar";
        public const string Resistencia = "MT_Resistencia", Inmunidad = "MT_Inmunidad", Templanza = "MT_Templanza", Corroido = "MT_Corroido";
        public const string Regeneracion = "MT_Regeneracion";
        /// <summary>
        /// Senor is checked in the Damage prefix. While the local player has it, each hit they land
        /// heals them by a tenth of its total damage.
        /// </summary>
        public const string Pacto = "MT_PactoSangre", Senor = "MT_SenorSangre";
        public const string BarreraFlechas = "MT_BarreraFlechas", Reflectante = "MT_Reflectante";
        /// <summary>
        /// Celeridad is the effect whose class multiplies movement speed by 1.1.
        /// </summary>
        public const string ReduccionDano = "MT_ReduccionDano", Perturbacion = "MT_Perturbacion", Celeridad = "MT_Celeridad", FortalezaDivina = "MT_FortalezaDivina";
        public const string Renacer = "MT_Renacer", Vigor = "MT_Vigor";

        /// <summary>Nombre del efecto de aceite según el tipo; fuego por defecto.</summary>
        public static string Aceite(string tipo)
        {
            // Only the three listed strings select frost, poison or spirit. Any other value,
            // including "aceite_fuego", an unknown type or null, falls to default and returns
            // Aceites[0], the fire oil. The indexes must stay in step with the Aceites array
            // order.
            switch (tipo) { case "aceite_hielo": return Aceites[1]; case "aceite_veneno": return Aceites[2]; case "aceite_espiritu": return Aceites[3]; default: return Aceites[0]; }
        }

        /// <summary>Registra todos los efectos de estado mágicos con su nombre, descripción,
        /// duración e icono.</summary>
        public static void RegisterAll()
        {
            // When the specific icon is not found and Icon returns null, the ?? operator falls
            // back to a more general icon. The same fallback is used for the other effects written
            // this way.
            MagicSE.Register<SE_EspirituGuia>(EspirituGuia, Tr.Token("magia_spell_espiritu_guia"), Tr.Token("magia_spell_espiritu_guia_d"), 300f, MTMagiaPlugin.Icon("hechizo_espiritu_guia") ?? MTMagiaPlugin.Icon("invocacion"));
            MagicSE.Register<SE_ImpulsoCarrera>(ImpulsoCarrera, Tr.Token("magia_se_impulsocarrera"), Tr.Token("magia_se_impulsocarrera_tt"), 6f, MTMagiaPlugin.Icon("viento"));
            MagicSE.Register<SE_CaidaTierra>(CaidaTierra, Tr.Token("magia_se_caidatierra"), Tr.Token("magia_se_caidatierra_tt"), 60f, MTMagiaPlugin.Icon("tierra"));
            // This is the one registration with a duration of zero. Every other effect here gets a
            // positive duration.
            MagicSE.Register<SE_ExpulsionMk>(ExpulsionMk, Tr.Token("magia_se_expulsion"), Tr.Token("magia_se_expulsion_tt"), 0f, MTMagiaPlugin.Icon("mk_expulsion") ?? MTMagiaPlugin.Icon("viento"));
            MagicSE.Register<SE_ImpulsoViento>(ImpulsoViento, Tr.Token("magia_se_impulsoviento"), Tr.Token("magia_se_impulsoviento_tt"), 60f, MTMagiaPlugin.Icon("viento"));
            MagicSE.Register<SE_EscudoMagico>(Escudo, Tr.Token("magia_se_escudo"), Tr.Token("magia_se_escudo_tt"), 60f, MTMagiaPlugin.Icon("barrera"));
            // Lento, Paralisis and Recitando are registered without an icon.
            MagicSE.Register<SE_Lento>(Lento, Tr.Token("magia_se_lento"), Tr.Token("magia_se_lento_tt"), 4f, null);
            MagicSE.Register<SE_Paralisis>(Paralisis, Tr.Token("magia_se_paralisis"), Tr.Token("magia_se_paralisis_tt"), 2f, null);
            MagicSE.Register<SE_Recitando>(Recitando, Tr.Token("magia_se_recitando"), Tr.Token("magia_se_recitando_tt"), 5f, null);
            MagicSE.Register<SE_Aligerar>(Aligerar, Tr.Token("magia_se_aligerar"), Tr.Token("magia_se_aligerar_tt"), 120f, MTMagiaPlugin.Icon("gravedad"));
            MagicSE.Register<SE_PasoViento>(PasoViento, Tr.Token("magia_se_pasoviento"), Tr.Token("magia_se_pasoviento_tt"), 10f, MTMagiaPlugin.Icon("viento"));
            MagicSE.Register<SE_Resistencia>(Resistencia, Tr.Token("magia_se_resistencia"), Tr.Token("magia_se_resistencia_tt"), 120f, MTMagiaPlugin.Icon("desintoxicacion"));
            MagicSE.Register<SE_Inmunidad>(Inmunidad, Tr.Token("magia_se_inmunidad"), Tr.Token("magia_se_inmunidad_tt"), 30f, MTMagiaPlugin.Icon("desintoxicacion"));
            MagicSE.Register<SE_Templanza>(Templanza, Tr.Token("magia_se_templanza"), Tr.Token("magia_se_templanza_tt"), 180f, MTMagiaPlugin.Icon("desintoxicacion"));
            MagicSE.Register<SE_Corroido>(Corroido, Tr.Token("magia_se_corroido"), Tr.Token("magia_se_corroido_tt"), 10f, MTMagiaPlugin.Icon("desintoxicacion"));
            MagicSE.Register<SE_Regeneracion>(Regeneracion, Tr.Token("magia_se_regeneracion"), Tr.Token("magia_se_regeneracion_tt"), 20f, MTMagiaPlugin.Icon("sanacion"));
            MagicSE.Register<SE_PactoSangre>(Pacto, Tr.Token("magia_se_pacto"), Tr.Token("magia_se_pacto_tt"), 20f, MTMagiaPlugin.Icon("sangre"));
            MagicSE.Register<SE_SenorSangre>(Senor, Tr.Token("magia_se_senor"), Tr.Token("magia_se_senor_tt"), 30f, MTMagiaPlugin.Icon("sangre"));
            // BarreraFlechas, Reflectante, ReduccionDano and FortalezaDivina all use the barrier
            // icon. They differ only in class, tokens and duration.
            MagicSE.Register<SE_BarreraFlechas>(BarreraFlechas, Tr.Token("magia_se_barreraflechas"), Tr.Token("magia_se_barreraflechas_tt"), 8f, MTMagiaPlugin.Icon("barrera"));
            MagicSE.Register<SE_Reflectante>(Reflectante, Tr.Token("magia_se_reflectante"), Tr.Token("magia_se_reflectante_tt"), 10f, MTMagiaPlugin.Icon("barrera"));
            MagicSE.Register<SE_ReduccionDano>(ReduccionDano, Tr.Token("magia_se_reducciondano"), Tr.Token("magia_se_reducciondano_tt"), 8f, MTMagiaPlugin.Icon("barrera"));
            MagicSE.Register<SE_FortalezaDivina>(FortalezaDivina, Tr.Token("magia_se_fortalezadivina"), Tr.Token("magia_se_fortalezadivina_tt"), 15f, MTMagiaPlugin.Icon("barrera"));
            MagicSE.Register<SE_Vigor>(Vigor, Tr.Token("magia_se_vigor"), Tr.Token("magia_se_vigor_tt"), 120f, MTMagiaPlugin.Icon("sanacion"));
            MagicSE.Register<SE_PielPiedra>(PielPiedraSE, Tr.Token("magia_se_pielpiedra"), Tr.Token("magia_se_pielpiedra_tt"), 8f, MTMagiaPlugin.Icon("hechizo_piel_piedra") ?? MTMagiaPlugin.Icon("tierra"));
            // Celeridad uses the haste token keys rather than a key built from its Spanish name.
            MagicSE.Register<SE_Celeridad>(Celeridad, Tr.Token("magia_se_haste"), Tr.Token("magia_se_haste_tt"), 60f, MTMagiaPlugin.Icon("viento"));
            // The four oils are registered by their position in Aceites, so each name matches what
            // Aceite returns for its type. They share one tooltip token and a duration of 60. Each
            // one adds 30% of the hit's blunt, slash and pierce damage as its element, and only on
            // melee hits.
            MagicSE.Register<SE_AceiteFuego>(Aceites[0], Tr.Token("magia_potion_oil_fire"), Tr.Token("magia_se_oil_tt"), 60f, MTMagiaPlugin.Icon("fuego"));
            MagicSE.Register<SE_AceiteHielo>(Aceites[1], Tr.Token("magia_potion_oil_frost"), Tr.Token("magia_se_oil_tt"), 60f, MTMagiaPlugin.Icon("agua"));
            MagicSE.Register<SE_AceiteVeneno>(Aceites[2], Tr.Token("magia_potion_oil_poison"), Tr.Token("magia_se_oil_tt"), 60f, MTMagiaPlugin.Icon("desintoxicacion"));
            MagicSE.Register<SE_AceiteEspiritu>(Aceites[3], Tr.Token("magia_potion_oil_spirit"), Tr.Token("magia_se_oil_tt"), 60f, MTMagiaPlugin.Icon("sanacion"));
            MagicSE.Register<SE_Perturbacion>(Perturbacion, Tr.Token("magia_se_perturbacion"), Tr.Token("magia_se_perturbacion_tt"), 3f, MTMagiaPlugin.Icon("hechizo_perturbar_magia") ?? MTMagiaPlugin.Icon("barrera"));
            // Renacer is registered last. The registration order here has no effect on lookups,
            // which go by name.
            MagicSE.Register<SE_Renacer>(Renacer, Tr.Token("magia_se_renacer"), Tr.Token("magia_se_renacer_tt"), 60f, MTMagiaPlugin.Icon("sanacion"));
        }

        /// <summary>Los cuatro aceites: fuego, hielo, veneno y espíritu.</summary>
        public static readonly string[] Aceites = { "MT_AceiteFuego", "MT_AceiteHielo", "MT_AceiteVeneno", "MT_AceiteEspiritu" };
    }
}
