/*
 * Gives the rest of the mod typed access to private members of the game's classes (BaseAI,
 * Character, Humanoid, VisEquipment, Skills, PrivateArea, DamageText and others) through Harmony's
 * AccessTools. Most members are FieldRef delegates built once in static initializers, so a caller
 * reads or writes a field with a call like Cuerpo(character) and needs no reflection lookup of its
 * own. A few wrappers add null checks around private methods: setting the alert state, fetching a
 * skill, testing whether a point is inside a ward area, and finding the text component of the
 * newest floating damage number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PRIRONOR.Core
{
    public static class Campos
    {
        /// <summary>
        /// Calls the private BaseAI.SetAlerted through reflection. It does nothing when ai is null
        /// or when the method lookup in _alertar returned null, so callers need no guard of their
        /// own.
        /// </summary>
        public static void Alertar(BaseAI ai, bool alerta)
        {
            if (ai != null && _alertar != null)
                _alertar.Invoke(ai, alerta ? _si : _no);
        }

        /// <summary>
        /// AccessTools.Method yields null when no method of that name exists, which is the case
        /// Alertar checks for.
        /// </summary>
        private static readonly MethodInfo _alertar = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        /// <summary>
        /// The argument arrays are built once and shared by every Invoke, so no object[] is
        /// allocated per call; they must never be modified, or every later call would pass the
        /// changed value.
        /// </summary>
        private static readonly object[] _si = new object[] { true };
        private static readonly object[] _no = new object[] { false };

        /// <summary>
        /// Returns the manager's own ID-to-ZDO dictionary instance, so entries added or removed
        /// through it change the game's lookup table directly.
        /// </summary>
        public static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ZdosPorId =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

        public static readonly AccessTools.FieldRef<SEMan, Character> SEManPersonaje =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        /// <summary>
        /// FieldRef delegates return the field by reference, so a caller can assign to them, for
        /// example Corriendo(c) = true, as well as read them.
        /// </summary>
        public static readonly AccessTools.FieldRef<Character, bool> Corriendo =
            AccessTools.FieldRefAccess<Character, bool>("m_run");

        public static readonly AccessTools.FieldRef<Character, Rigidbody> Cuerpo =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        public static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Anim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

        public static readonly AccessTools.FieldRef<Character, float> AlturaMaxAire =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        public static readonly AccessTools.FieldRef<Character, CapsuleCollider> Colision =
            AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");

        public static readonly AccessTools.FieldRef<Character, Vector3> DirMovimiento =
            AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");

        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Pecho =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");

        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ManoDerecha =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ManoIzquierda =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> OcultoManoDerecha =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> OcultoManoIzquierda =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");

        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop> ArmaDesarmado =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop>("m_unarmedWeapon");

        public static readonly AccessTools.FieldRef<Skills, Player> SkillsJugador =
            AccessTools.FieldRefAccess<Skills, Player>("m_player");

        public static readonly AccessTools.FieldRef<VisEquipment, GameObject> InstanciaIzquierda =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

        public static readonly AccessTools.FieldRef<Character, Animator> Animador =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        public static readonly AccessTools.FieldRef<MonsterAI, Character> ObjetivoIA =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        /// <summary>
        /// Open-instance delegate to the private MoveTo overload taking (float, Vector3, float,
        /// bool); the explicit parameter-type array is what selects this overload by signature.
        /// </summary>
        public static readonly MoveToDelegate MoverAI =
            AccessTools.MethodDelegate<MoveToDelegate>(AccessTools.Method(typeof(BaseAI), "MoveTo",
                new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));

        public static readonly AccessTools.FieldRef<Projectile, Character> ProyectilDuenio =
            AccessTools.FieldRefAccess<Projectile, Character>("m_owner");

        public static readonly AccessTools.FieldRef<Humanoid, float> TiempoBloqueo =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

        public static readonly AccessTools.FieldRef<VisEquipment, GameObject> InstanciaPelo =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_hairItemInstance");

        public static readonly AccessTools.FieldRef<VisEquipment, GameObject> InstanciaBarba =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_beardItemInstance");

        /// <summary>
        /// The first parameter receives the BaseAI instance, which lets MoverAI be called on any AI
        /// object without binding to one.
        /// </summary>
        public delegate bool MoveToDelegate(BaseAI ai, float dt, Vector3 point, float dist, bool run);

        // --- Guardas (PrivateArea) ---
        private static readonly AccessTools.FieldRef<List<PrivateArea>> _guardasRef =
            AccessTools.StaticFieldRefAccess<List<PrivateArea>>(AccessTools.Field(typeof(PrivateArea), "m_allAreas"));

        /// <summary>
        /// Open-instance delegate to PrivateArea.IsInside; DentroDeGuarda calls it without a null
        /// check, so the area passed there must not be null.
        /// </summary>
        private static readonly Func<PrivateArea, Vector3, float, bool> _dentro =
            AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(
                AccessTools.Method(typeof(PrivateArea), "IsInside"));

        /// <summary>
        /// Hands back the game's own static list of all areas, not a copy, so changes to it affect
        /// the game; yields null when the static field ref could not be built.
        /// </summary>
        public static List<PrivateArea> Guardas =>
            _guardasRef == null ? null : _guardasRef();

        public static bool DentroDeGuarda(PrivateArea a, Vector3 pos, float radius)
        {
            return _dentro(a, pos, radius);
        }

        // --- Habilidades (Skills.GetSkill es privado) ---
        private static readonly Func<Skills, Skills.SkillType, Skills.Skill> _getSkill =
            AccessTools.MethodDelegate<Func<Skills, Skills.SkillType, Skills.Skill>>(
                AccessTools.Method(typeof(Skills), "GetSkill"));

        /// <summary>
        /// Gets the Skills object through GetSkills and then the private GetSkill; returns null
        /// when the player is null or has no Skills.
        /// </summary>
        public static Skills.Skill Skill(Player p, Skills.SkillType type)
        {
            Skills sk = p != null ? p.GetSkills() : null;
            if (sk == null)
                return null;
            return _getSkill(sk, type);
        }

        /// <summary>
        /// Same lookup for callers that already hold a Skills object; null in, null out.
        /// </summary>
        public static Skills.Skill Skill(Skills skills, Skills.SkillType type)
        {
            if (skills == null)
                return null;
            return _getSkill(skills, type);
        }

        // ------------------------------------------------------------------
        // Numero flotante (DamageText): el TMP del ultimo texto se alcanza
        // por reflexion; el campo se busca una vez en el tipo del elemento.
        // ------------------------------------------------------------------
        private static readonly FieldInfo _textos =
            AccessTools.Field(typeof(DamageText), "m_worldTexts");
        /// <summary>
        /// Resolved lazily from the runtime type of the first list element seen, because that
        /// element type is never named here; once found it is reused for every later call.
        /// </summary>
        private static FieldInfo _campoTexto;

        /// <summary>
        /// Walks from the DamageText to the last element of its private m_worldTexts list and then
        /// to that element's m_textField. With three entries, index 2 is read. Returns null at any
        /// missing step: a null argument, a field that was not found, an empty list, a null
        /// element, or a field that is not a TMP_Text.
        /// </summary>
        public static TMP_Text UltimoTextoDano(DamageText dt)
        {
            if (dt == null || _textos == null)
                return null;
            // Casting to the non-generic IList allows indexing the list without naming its element
            // type.
            IList lista = _textos.GetValue(dt) as IList;
            if (lista == null || lista.Count == 0)
                return null;
            object hija = lista[lista.Count - 1];
            if (hija == null)
                return null;
            if (_campoTexto == null)
                _campoTexto = AccessTools.Field(hija.GetType(), "m_textField");
            return _campoTexto != null ? _campoTexto.GetValue(hija) as TMP_Text : null;
        }

        // True si el estado se aplica al propio jugador local; false para
        // cualquier otro personaje.
        public static bool EsLocal(SEMan seman)
        {
            return seman != null && SEManPersonaje(seman) == Player.m_localPlayer;
        }

        // --- Equipo visual del personaje ---
        public static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisEquipo =
            AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");

        // Ultimo golpe recibido por el personaje.
        public static readonly AccessTools.FieldRef<Character, HitData> UltimoGolpe =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        // --- Ataque en curso ---
        public static readonly AccessTools.FieldRef<Humanoid, Attack> AtaqueActual =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

        /// <summary>
        /// True while the current attack is the secondary one; it is read together with
        /// AtaqueActual.
        /// </summary>
        public static readonly AccessTools.FieldRef<Humanoid, bool> AtaqueSecundario =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");

        public static readonly AccessTools.FieldRef<Attack, Humanoid> AtaquePersonaje =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        public static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AtaqueArma =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

        /// <summary>
        /// The string must match the game's field name exactly, character for character, because
        /// the ref is resolved by name.
        /// </summary>
        public static readonly AccessTools.FieldRef<Attack, int> AtaqueCadena =
            AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel");

        public static readonly AccessTools.FieldRef<VisEquipment, GameObject> InstanciaDerecha =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

        // --- Estelas de arma (MeleeWeaponTrail): bandera de emision. ---
        public static readonly AccessTools.FieldRef<MeleeWeaponTrail, bool> EstelaEmite =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, bool>("_emit");

        // --- Estados: tiempo de cualquier StatusEffect ---
        public static readonly AccessTools.FieldRef<StatusEffect, float> TiempoEfecto =
            AccessTools.FieldRefAccess<StatusEffect, float>("m_time");

        /// <summary>
        /// In these fields the colors are stored as Vector3 values, not as UnityEngine.Color.
        /// </summary>
        public static readonly AccessTools.FieldRef<VisEquipment, Vector3> VisColorPiel =
            AccessTools.FieldRefAccess<VisEquipment, Vector3>("m_skinColor");
        public static readonly AccessTools.FieldRef<VisEquipment, Vector3> VisColorPelo =
            AccessTools.FieldRefAccess<VisEquipment, Vector3>("m_hairColor");
        public static readonly AccessTools.FieldRef<VisEquipment, int> VisPelo =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_hairItem");
        public static readonly AccessTools.FieldRef<VisEquipment, int> VisBarba =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_beardItem");
        /// <summary>
        /// Equipment slots here are int hashes, not item names; the fields ending in Var hold the
        /// variant number for the slot just before them.
        /// </summary>
        public static readonly AccessTools.FieldRef<VisEquipment, int> VisPecho =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
        public static readonly AccessTools.FieldRef<VisEquipment, int> VisPiernas =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
        public static readonly AccessTools.FieldRef<VisEquipment, int> VisCasco =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");
        public static readonly AccessTools.FieldRef<VisEquipment, int> VisHombros =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash");
        public static readonly AccessTools.FieldRef<VisEquipment, int> VisHombrosVar =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemVariant");
        public static readonly AccessTools.FieldRef<VisEquipment, int> VisUtilidad =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentUtilityItemHash");
        public static readonly AccessTools.FieldRef<VisEquipment, int> VisManoIzq =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemHash");
        public static readonly AccessTools.FieldRef<VisEquipment, int> VisManoIzqVar =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemVariant");
        public static readonly AccessTools.FieldRef<VisEquipment, int> VisManoDer =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
        public static readonly AccessTools.FieldRef<VisEquipment, int> VisEspaldaIzq =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftBackItemHash");
        public static readonly AccessTools.FieldRef<VisEquipment, int> VisEspaldaIzqVar =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftBackItemVariant");
        public static readonly AccessTools.FieldRef<VisEquipment, int> VisEspaldaDer =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightBackItemHash");
    }
}
