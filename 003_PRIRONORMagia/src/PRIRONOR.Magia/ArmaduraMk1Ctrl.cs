using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core.I18n;
using UnityEngine;
namespace PRIRONOR.Magia {
/// <summary>
/// Drives the Mk-I pieces, camera, cannon aiming and firing, footsteps and lights for the local
/// player, once per frame. Pieces and lights are created in code, so OnDisable and Clear must
/// destroy them.
/// </summary>
public class ArmaduraMk1Ctrl : MonoBehaviour {
    // ---- recarga de piezas desde la UI (MT_MkAssets) tras sustituirlos ----
    public static bool Rebuild;
    class Conjunto {
        public readonly List<GameObject> Pieces = new List<GameObject>();
        public float Since;                                  // retardo antes de construir
        /// <summary>
        /// Built is true as soon as one piece exists, so Build must empty the set on any failure.
        /// Otherwise a half-built set would count as finished and never be retried.
        /// </summary>
        public bool Built { get { return Pieces.Count>0; } }
    }
    private readonly Conjunto _escudo = new Conjunto();
    private readonly Conjunto _canon = new Conjunto();
    // ---- estado de esta instancia (en el objeto del jugador local) ----
    private Player _for;                                     // jugador al que pertenece; al cambiar → limpiar
    private Animator _animator;                              // animador de su cuerpo
    private AnimatorCullingMode _originalCulling;
    private float _nextBuildWarning;
    public static Transform CanonPiece;                      // pieza viva del cañón (la V usa su posición)
    private bool _apuntando;
    private float _nextShot;
    // ---- cámara posterior ----
    private bool _camara;
    public static bool CamaraReaplicar;
    public static bool CanonReaplicar;
    private Vector3 _off3, _offCombate;
    private float _minD, _maxD;
    public static float CamaraAplicada = 1f;
    // ---- brazo que apunta el cañón ----
    // Torso se omite a propósito: girarlo desplaza medio metro a cualquier lado y obligaría a inclinar el cuerpo entero.
    private static readonly HumanBodyBones[][] BrazoApuntar = {
        new[]{ HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm },
        new[]{ HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand }
    };
    /// <summary>
    /// -1 never equals a real swim speed, so the first powered frame always applies the multiplier.
    /// </summary>
    private float _nadoPuesto = -1f;
    // ---- saltar: aterrizar con una onda ----
    internal static bool Saltando;
    private float _calorPuesto = -1f;      // nunca aplicada: la primera vez siempre aplica el color
    private float _stepDist, _airTime, _peakY; private Vector3 _lastPos;
    // Sonido de pisada reutilizado de los prefabs del juego.
    private static GameObject _sfxPaso; private static bool _sfxBuscado;
    /// <summary>
    /// One block is shared by every cannon renderer. It is read, changed and written back for each
    /// one in turn.
    /// </summary>
    private static readonly MaterialPropertyBlock _mpbCanon = new MaterialPropertyBlock();
    private static readonly int IdColor = Shader.PropertyToID("_Color"), IdEmision = Shader.PropertyToID("_EmissionColor");
    private GameObject _escudoRevisado; private bool _escudoConArmadura;   // para rehacer el escudo de la mano al cambiar de armadura
    private bool _canonConArmadura;      // última vez, para detectar que se ha puesto o quitado la armadura
    private Renderer[] _canonRs;         // piezas del cañón visible: el calor les cambia el color
    private Transform _canonRsDe;        // cañón del que son esas piezas
    private Light _luzCalor;             // luz de punto en el cañón que crece con el calor
    // Luz nocturna (Mk-I VC): luz azul tenue alrededor del jugador por la noche,
    // solo con la armadura puesta.
    private Light _luzNoche;
    private const float LuzNocheIntensidad = 0.9f, LuzNocheAlcance = 7f;

    /// <summary>
    /// Clears everything this instance put on the player, and publishes that there is no cannon and
    /// no power.
    /// </summary>
    void OnDisable() {
        Clear(_escudo);
        Clear(_canon);
        RestoreAnimator();
        CanonPiece = null;
        ArmaduraMk1.Powered = false;
    }
    /// <summary>Devuelve la animación al jugador.</summary>
    private void RestoreAnimator() {
        // Con la armadura montada no se devuelve el modo de animación original.
        if (_animator!=null && !Montada(Player.m_localPlayer)) _animator.cullingMode=_originalCulling;
        _animator=null;
    }
    /// <summary>El cañón se apunta con el cuerpo entero, como si soportara el peso.</summary>
    private void Canon(Player p) {
        // Reset every frame. LateUpdate only bends the arm on frames where this method reached the
        // Attack check.
        _apuntando=false;
        if (p==null || p.IsDead() || !ArmaduraMk1.HoldsCanon(p)) return;
        // Mientras se escribe en el chat, en la consola, en un menú, el inventario o el mapa, el clic izquierdo
        // no es disparo: estaba disparando misiles al escribir en el chat.
        if (Chat.instance!=null && Chat.instance.HasFocus()) return;
        if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen()) return;
        // «Attack» (clic izquierdo), no «Use»: así el combate a espada sigue siendo el cuerpo a cuerpo normal y
        // apuntar con el cañón no interrumpe un combo.
        if (!ZInput.GetButton("Attack")) return;

        _apuntando=true;
        // Facing happens before the cadence check, so the body keeps turning with the camera
        // between shots.
        p.FaceLookDirection();                       // mira adonde mira la cámara: apuntar es mirar

        if (Time.time<_nextShot) return;
        // The next-shot time is set before the heat check. An overheated attempt still waits a
        // full cadence before trying again.
        _nextShot=Time.time+MTMagiaPlugin.Mk1Cadencia.Value;
        if (!Mk1Canon.Calor(p)) return;              // sobrecalentado: no dispara

        Vector3 dest=Fx.AimPoint(p,60f);
        MeshRenderer cañonVisto=CanonPiece!=null ? CanonPiece.GetComponent<MeshRenderer>() : null;
        Vector3 salida=cañonVisto!=null ? cañonVisto.bounds.center : Fx.HandOrigin(p);
        // If the aim point is within 0.1 m of the muzzle, the direction would be unreliable, so
        // the player's forward is used instead.
        Vector3 dir=dest-salida; dir=dir.sqrMagnitude>0.01f ? dir.normalized : p.transform.forward;
        // Los misiles salen del final del cañón visible; si aún no hay modelo, de donde estaba el brazo.
        Vector3 origen = salida + dir * ((cañonVisto!=null ? cañonVisto.bounds.extents.magnitude*0.7f : 0f) + 0.3f);
        Mk1Canon.Disparar(p,origen,dir);
    }
    /// <summary>
    /// Separa la cámara del personaje mientras se usa la armadura, para poder mirarla entera.
    /// Solo desplaza la posición: el juego ya apunta del sitio al que mira la cámara, así que el disparo sigue a la vista.
    /// Con lo que dura la armadura; al quitarla, o al morir, la cámara vuelve a estar donde estaba.
    /// </summary>
    private void Camara(bool puesta) {
        GameCamera gc=GameCamera.instance;
        if (gc==null || puesta==_camara) return;
        Traverse t=Traverse.Create(gc);
        // Base values are read only on the off→on transition. Re-reading them while already scaled
        // would compound the scale.
        if (puesta && !_camara) {
            // Guarda lo como está antes de moverlo: si ya tuviera un desplazamiento larguísimo, restarlo dejaría la cámara dentro del personaje.
            _off3=t.Field("m_3rdOffset").GetValue<Vector3>();
            _offCombate=t.Field("m_3rdCombatOffset").GetValue<Vector3>();
            _minD=t.Field("m_minDistance").GetValue<float>();
            _maxD=t.Field("m_maxDistance").GetValue<float>();
            VarianteMk v=ArmaduraMk1.Actual(Player.m_localPlayer);
            // Example: a setting of 1.5 with variant scale 1 gives offsets x·1.5+0.825 and
            // y·1.5+0.525, and min/max distances ×1.875.
            float s=MTMagiaPlugin.Mk1Camara.Value * (v!=null ? v.Escala : 1f);   // 1 = como estaba
            CamaraAplicada=s;
            // Hacia la derecha (el «m_3rdOffset».x de cada modo) y un poco hacia arriba, sobre la cabeza.
            float dcha=0.55f*s, arriba=0.35f*s;
            t.Field("m_3rdOffset").SetValue(new Vector3(_off3.x*s+dcha, _off3.y*s+arriba, _off3.z));
            t.Field("m_3rdCombatOffset").SetValue(new Vector3(_offCombate.x*s+dcha, _offCombate.y*s+arriba, _offCombate.z));
            // `GameCamera.m_distance` es la distancia ACTUAL y el juego la arrastra hacia la deseada; si solo se
            // ampliaran las distancias de tope, se quedaría cerca y cortada. Por eso se empuja a la vez hacia fuera.
            t.Field("m_minDistance").SetValue(_minD*s*1.25f);
            t.Field("m_maxDistance").SetValue(_maxD*s*1.25f);
            float d=t.Field("m_distance").GetValue<float>();
            // Max keeps the current distance from starting below the new minimum, so the camera is
            // pushed out immediately.
            t.Field("m_distance").SetValue(Mathf.Max(d*s*1.25f, _minD*s*1.25f));
            _camara=true;
        } else if (!puesta && _camara) {
            t.Field("m_3rdOffset").SetValue(_off3);
            t.Field("m_3rdCombatOffset").SetValue(_offCombate);
            t.Field("m_minDistance").SetValue(_minD);
            t.Field("m_maxDistance").SetValue(_maxD);
            // Se ha quedado en la distancia amplia; dejarla así acercaría la cámara al personaje del todo a la primera rueda o al entrar en una casa.
            float d=t.Field("m_distance").GetValue<float>();
            // Undoes the outward push using the scale that was applied. Example: s = 2 divides by
            // 2.5, so 10 becomes 4, then it is clamped to the restored min/max.
            t.Field("m_distance").SetValue(Mathf.Clamp(d/(CamaraAplicada*1.25f), _minD, _maxD));
            _camara=false;
        }
    }
    private void LateUpdate() {
        Player p=Player.m_localPlayer;
        // Restoring first lets the next call read the unscaled base again and apply the new scale
        // from it.
        if (CamaraReaplicar) { CamaraReaplicar=false; Camara(false); }   // que al cambiar la escala se recalcule con su propia base
        // Cámara posterior mientras la armadura está montada.
        Camara(p!=null && !p.IsDead() && Montada(p));
        // Nado: se multiplica la velocidad de nado cada vez que el juego la cambia.
        if (p!=null && ArmaduraMk1.Powered && p.m_swimSpeed!=_nadoPuesto) {
            VarianteMk v=ArmaduraMk1.Actual(p);      // multiplicador de ESTA variante (si trae)
            p.m_swimSpeed *= v!=null && v.Nado>=0f ? v.Nado : ArmaduraMk1.Mult(p,MTMagiaPlugin.Mk1Nado.Value);
            _nadoPuesto=p.m_swimSpeed;
        }

        // Brazo adelantado apuntando el cañón. El juego rota la mano en frame; se corrige del hueso del antebrazo
        // a la cruceta, para que lo que sale por la punta mire al destino y no al suelo.
        if (!_apuntando) { return; }
        Player c=Player.m_localPlayer; Animator an=c!=null ? c.GetComponentInChildren<Animator>() : null;
        if (an==null) return;
        Vector3 dest=Fx.AimPoint(c,60f);
        // The upper arm goes before the forearm. Rotating it moves the child bones, and the
        // forearm pass then uses their new positions.
        foreach (HumanBodyBones[] par in BrazoApuntar) {
            Transform hueso=an.GetBoneTransform(par[0]), hasta=an.GetBoneTransform(par[1]);
            if (hueso==null || hasta==null) continue;
            Vector3 de=hasta.position-hueso.position, a=dest-hueso.position;
            // FromToRotation needs non-zero vectors, so pairs that coincide with each other or
            // with the target are skipped.
            if (de.sqrMagnitude<1e-6f || a.sqrMagnitude<1e-6f) continue;
            hueso.rotation=Quaternion.FromToRotation(de, a)*hueso.rotation;
        }
    }
    private void Update() {
        Player p=Player.m_localPlayer;
        // Piezas recargadas desde la interfaz (sustituyó los archivos): norte, escala y posición se aplican en la construcción.
        if (Rebuild) {
            Rebuild=false;
            // A null owner makes the next check see a player change, which clears both sets and
            // the animator.
            _for=null;                                                 // obligar a reconstruir
            VisualMk.RehacerTodos();                                   // norte, escala y posición se aplican al construir
        }
        // Pieces and the animator belong to one player. They are dropped whenever the local player
        // object changes, including to null.
        if (p!=_for) { Clear(_escudo); Clear(_canon); RestoreAnimator(); _for=p; }

        bool viva=p!=null && !p.IsDead();
        VarianteMk v=viva ? ArmaduraMk1.Actual(p) : null;       // la variante de la que se trata
        bool worn=v!=null;
        // Sin el rango de Tierra requerido no se lleva puesta la armadura: se libera el pecho en ese mismo instante.
        if (worn && Escuelas.Rank(p, Escuela.Tierra)<v.RangoTierra) {
            p.UnequipItem(ArmaduraMk1.Slot(p,"m_chestItem"), true);
            p.Message(MessageHud.MessageType.Center, Tr.Get(v.ClaveRango));
            worn=false;
        }
        // Armadura del Ciclo: una sola vez al día.
        if (worn && v.Diaria && !Mk1Diaria.PuedeEncender(p)) {
            p.UnequipItem(ArmaduraMk1.Slot(p,"m_chestItem"), true);
            p.Message(MessageHud.MessageType.Center, Tr.Get("magia_mk1_cooldown"));
            worn=false;
        }

        // Expulsión de Eitr mientras llevas la armadura puesta.
        if (viva) ExpulsionMk.Tick(p,worn);
        // Al ponerse o quitarse la armadura, el cañón se reconstruye con su nuevo tamaño.
        if (ArmaduraMk1.Worn(p)!=_canonConArmadura) { _canonConArmadura=ArmaduraMk1.Worn(p); CanonReaplicar=true; }
        if (CanonReaplicar) { CanonReaplicar=false; Clear(_canon); }

        Keep(p,_canon,viva && ArmaduraMk1.HoldsCanon(p),ArmaduraMk1.PiezaCanon);
        EscudoVisible(p);
        LuzNocturna(p, worn);
        // The first piece stands for the whole cannon. Aiming, the heat tint and the light all
        // follow it.
        CanonPiece=_canon.Built ? _canon.Pieces[0].transform : null;
        CanonRojo();
        Canon(p);
        // sin nada construido, devolverle su animación
        if (!_escudo.Built && !_canon.Built) { RestoreAnimator(); }
        // Pisadas y aterrizajes con una onda.
        if (viva) Pisadas(p,worn);
        // Power requires both wearing the armour and having it mounted. Without either, nothing
        // below drains or heals.
        if (!worn || !Montada(p)) { ArmaduraMk1.Powered=false; return; }

        // Drena el Eitr mientras se lleva puesta; sin Eitr se desmonta sola
        float secAntes = worn ? MTMagiaPlugin.Mk1ManaSegundo.Value * v.Mana * ArmaduraMk1.FactorMana(p) * Time.deltaTime : 0f;
        bool teniaPower = ArmaduraMk1.Powered;
        // Power needs 0.5 Eitr beyond this frame's cost, so the drain never takes Eitr down to
        // zero.
        ArmaduraMk1.Powered = p.GetEitr() > secAntes + 0.5f;
        // Desgasta la durabilidad del pecho mientras está encendida.
        // Cuando se rompe, se desmonta y se quita.
        ItemDrop.ItemData chestRot = ArmaduraMk1.Slot(p,"m_chestItem");
        if (ArmaduraMk1.Powered && chestRot!=null) {
            if (MTMagiaPlugin.Mk1DesgasteSegundo.Value>0f)
                chestRot.m_durability = Mathf.Max(0f, chestRot.m_durability - MTMagiaPlugin.Mk1DesgasteSegundo.Value*Time.deltaTime);
            // After breaking, the method returns, so no Eitr is spent and no healing happens that
            // frame.
            if (chestRot.m_durability<=0f) {
                ArmaduraMk1.Powered=false;
                VisualMk.De(p)?.Desmontar();
                p.UnequipItem(chestRot,true);
                ExpulsionMk.AlRomperse(p);
                p.Message(MessageHud.MessageType.Center, Tr.Get(v.ClaveRota));
                PRIRONOR.Core.Diario.Cronica.AnotarUnaVez(p,"mk1_rota","cronica_mk1_broken");
                return;
            }
        }
        if (ArmaduraMk1.Powered) {
            if (!teniaPower) PRIRONOR.Core.Diario.Cronica.AnotarUnaVez(p,"mk1_encendida","cronica_mk1_powered");
            p.UseEitr(secAntes);
            // Regeneración de vida, escalada con la Fuerza de la variante
            if (p.GetHealth() < p.GetMaxHealth())
                p.Heal(MTMagiaPlugin.Mk1RegenVida.Value * v.Fuerza * Time.deltaTime, false);
        } else {
            // Running out of Eitr removes the chest piece, so the armour cannot stay worn
            // unpowered.
            ArmaduraMk1.Powered=false;
            VisualMk.De(p)?.Desmontar();
            p.UnequipItem(ArmaduraMk1.Slot(p,"m_chestItem"), true);
            p.Message(MessageHud.MessageType.Center, Tr.Get(v.ClaveSinMana));
        }
    }
    /// <summary>Lo que hacen los pies al andar y al caer con la Mk-I: temblor y pisada.</summary>
    private void Pisadas(Player p, bool worn) {
        Vector3 pos=p.transform.position;

        if (!p.IsOnGround()) {
            // _airTime is 0 only on the first airborne frame. The peak is restarted from there.
            if (_airTime<=0f) _peakY=pos.y;                      // empieza el salto
            _peakY=Mathf.Max(_peakY,pos.y);
            _airTime+=Time.deltaTime; _lastPos=pos;
            return;
        }
        // Acaba de tocar el suelo: ¿cuánto ha caído desde lo más alto?
        if (_airTime>0f) {
            float caida=_peakY-pos.y, minima=MTMagiaPlugin.Mk1CaidaMinima.Value;
            if (caida>=minima) {
                // Example: minimum 2, a 4 m fall gives (4−2)/4 = 0.5. Falls of 6 m or more give 1.
                float fuerza=Mathf.Clamp01((caida-minima)/(minima*2f));      // 1 = caída de dos tramos o más
                // La cámara tiembla sola en las caídas, estén o no vigentes los temblores al andar:
                // son los únicos tirones serios que tiene, así que no pueden depender del otro ajuste.
                if (MTMagiaPlugin.Mk1TemblorCaida.Value>0f)
                    GameCamera.instance?.AddShake(pos, 12f, MTMagiaPlugin.Mk1TemblorCaida.Value*(1f+fuerza*2f), false);
                Tierra(pos,0.25f+fuerza*0.35f);
                if (worn) SonidoPesado(pos,true);
                // El aterrizaje va solo después de un salto (Saltando): así un tropezón o un escalón no son una onda.
                if (worn && ArmaduraMk1.Powered && Saltando) Aterrizaje(p,pos,0.5f+fuerza*2.5f);
            } else if (worn && caida>0.3f) {
                if (MTMagiaPlugin.Mk1TemblorPaso.Value>0f)
                    GameCamera.instance?.AddShake(pos, 12f, MTMagiaPlugin.Mk1TemblorPaso.Value*0.8f, false);
                SonidoPesado(pos,false);                         // el pie cae al borde de un escalón
            }
        }
        _airTime=0f; Saltando=false;

        if (!worn || !MTMagiaPlugin.Mk1Temblor.Value) { _lastPos=pos; return; }
        Vector3 d=pos-_lastPos;
        d.y=0f; _lastPos=pos;
        // More than 2 m horizontally in one frame is not counted as walking distance.
        if (d.magnitude>2f) return;                          // teletransporte: no es una pisada
        _stepDist+=d.magnitude;
        float paso=p.IsRunning() ? 2.1f : 1.4f;
        // A heavy step every 2.1 m running or 1.4 m walking, at strength 1 or 0.6.
        if (_stepDist>=paso) { _stepDist=0f; Paso(p,pos,p.IsRunning() ? 1f : 0.6f); }
    }
    // ---- un aterrizaje serio: daña y empuja a los enemigos cercanos ------------------------------
    // Solo con la onda puesta (Saltando): ver Pisadas.
    private static void Aterrizaje(Player p, Vector3 pos, float aire) {
        // Example: f = 3 gives a 4.2 m radius and three times the base blunt damage, scaled by the
        // armour's Fuerza.
        float f=Mathf.Clamp(aire,0.5f,3f), radio=1.8f+f*0.8f;
        var danio=new HitData.DamageTypes{ m_blunt=MTMagiaPlugin.Mk1DanoCaida.Value*f*ArmaduraMk1.Fuerza(p) };
        foreach (Character c in Fx.EnemiesInRadius(p,pos,radio))
            if (c!=null && !c.IsDead()) Fx.Damage(p,c,danio,Skills.SkillType.ElementalMagic,25f*f,2f);
    }

    private static void Tierra(Vector3 pos, float fuerza) {
        Particulas.Spawn(pos + Vector3.up*0.1f, new Particulas.Config{
            ColorA = new Color(0.55f,0.47f,0.36f,0.7f), ColorB = new Color(0.45f,0.40f,0.32f,0.5f),
            LifeMin = 0.6f, LifeMax = 1.2f, SpeedMin = 0.5f, SpeedMax = 2f*fuerza, SizeMin = 0.3f,
            SizeMax = 0.8f*fuerza, Radius = 0.5f, Hemisphere = true, Additive = false,
            Burst = (int)(18f*fuerza), Grow = 1.8f }, null);
    }
    /// <summary>Sonido de pisada: se reutiliza uno del juego y solo suena en las pisadas fuertes.</summary>
    private static void SonidoPesado(Vector3 pos, bool fuerte) {
        if (!_sfxBuscado && ZNetScene.instance!=null) {
            // Marked as searched even when no sound matches, so the search runs at most once. It
            // waits until ZNetScene exists.
            _sfxBuscado=true;
            // Entre los prefabs «sfx_», el primero que contenga todas las palabras de una regla, por orden de reglas.
            List<string> n=new List<string>();
            foreach (var g in ZNetScene.instance.m_prefabs) if (g!=null && g.name.StartsWith("sfx_")) n.Add(g.name);
            var reglas=new[]{
                new[]{"footstep"}, new[]{"foot","grass"}, new[]{"foot","dirt"},
                new[]{"troll","foot"}, new[]{"troll","step"}, new[]{"golem","step"} };
            string nom=Busca(reglas,n);
            _sfxPaso=nom!=null ? ZNetScene.instance.GetPrefab(nom) : null;
            MTMagiaPlugin.Log.LogInfo("Mk-I: sonido de pisada reutilizado «"+(nom??"ninguno")+"»");
        }
        if (fuerte && _sfxPaso!=null) UnityEngine.Object.Instantiate(_sfxPaso,pos,Quaternion.identity);
    }
    private static string Busca(string[][] reglas, List<string> nombres) {
        // Rules are tried in order, and for each rule every name. An earlier rule always wins over
        // an earlier name.
        foreach (string[] regla in reglas)
            foreach (string nom in nombres) {
                string min=nom.ToLowerInvariant(); bool todas=true;
                foreach (string palabra in regla) if (!min.Contains(palabra)) { todas=false; break; }
                if (todas) return nom;
            }
        return null;
    }

    /// <summary>
    /// El escudo de la mano izquierda: el juego construye el modelo del escudo en una
    /// instancia propia por jugador, copia de la del prefab. Los cambios hechos sobre la del prefab no
    /// llegan a la instancia viva. Se remata aquí, siempre sobre la instancia que tiene puesto
    /// (cambia al cambiar la mano).
    /// </summary>
    private void EscudoVisible(Player p) {
        if (p==null || !ArmaduraMk1.Is(ArmaduraMk1.Slot(p,"m_leftItem"),"MT_EscudoMk1")) { _escudoRevisado=null; return; }
        VisEquipment ve=p.GetComponent<VisEquipment>();
        GameObject inst=ve!=null ? PRIRONOR.Core.Campos.InstanciaIzquierda(ve) : null;
        bool con=ArmaduraMk1.Worn(p);                               // el escudo se ve más grande con la armadura puesta
        // Nothing to do while both the hand instance and the worn state are unchanged.
        if (inst==null || (inst==_escudoRevisado && con==_escudoConArmadura)) return;   // sigue tal como estaba
        if (inst==_escudoRevisado) {                                 // sigue siendo el mismo escudo, pero se ha puesto o quitado la armadura
            _escudoConArmadura=con; ArmaduraMk1.ReaplicarEscudo(p); return;
        }
        _escudoRevisado=inst; _escudoConArmadura=con;
        if (con) ArmaduraMk1.ReaplicarEscudo(p);                     // un escudo nuevo: tamaño de esta armadura

        MeshRenderer nuestro=null;
        // If several renderers carry the name, the last one found is used.
        foreach (MeshRenderer mr in inst.GetComponentsInChildren<MeshRenderer>(true))
            if (mr.name=="MT_Mk1_escudo_mano") nuestro=mr;
        if (nuestro==null) {
            // Llega sin nuestro modelo: se añade.
            bool colocado=ArmaduraMk1.ColocarEscudo(inst, false, ArmaduraMk1.ConArmadura(p));   // con el tamaño de ESTA variante (1 estándar, mayor Del Ciclo)
            MTMagiaPlugin.Log.LogInfo("Mk-I: escudo en la mano sin nuestro modelo; "+(colocado?"añadido":"NO se pudo añadir"));
            foreach (MeshRenderer mr in inst.GetComponentsInChildren<MeshRenderer>(true))
                if (mr.name=="MT_Mk1_escudo_mano") nuestro=mr;
        }
        if (nuestro!=null) {
            nuestro.enabled=true; nuestro.gameObject.SetActive(true);
            // Datos para ver por qué el escudo no se ve.
            MTMagiaPlugin.Log.LogInfo("Mk-I: escudo en la mano: activo="+nuestro.gameObject.activeInHierarchy+
                ", tamaño="+nuestro.bounds.size+
                ", escala="+nuestro.transform.lossyScale+", capa="+nuestro.gameObject.layer+
                ", padre="+nuestro.transform.parent.name+", instancia="+inst.name);
        } else MTMagiaPlugin.Log.LogWarning("Mk-I: el escudo en la mano no tiene dónde poner el modelo (instancia "+inst.name+")");
    }

    /// <summary>Una pisada fuerte: sacudida y polvo en el suelo.</summary>
    private static void Paso(Player p, Vector3 pos, float fuerza) {
        // Temblor al dar cada paso: un empujón corto.
        float volt=fuerza>1f ? MTMagiaPlugin.Mk1TemblorCaida.Value : MTMagiaPlugin.Mk1TemblorPaso.Value;
        if (volt>0f) GameCamera.instance?.AddShake(pos, 12f, volt*fuerza, false);
        Particulas.Spawn(pos + Vector3.up*0.1f, new Particulas.Config{
            ColorA = new Color(0.55f,0.47f,0.36f,0.7f), ColorB = new Color(0.45f,0.40f,0.32f,0.5f),
            LifeMin = 0.6f, LifeMax = 1.1f, SpeedMin = 0.5f, SpeedMax = 1.5f*fuerza, SizeMin = 0.3f,
            SizeMax = 0.7f*fuerza, Radius = 0.4f, Hemisphere = true, Additive = false,
            Burst = (int)(14f*fuerza), Grow = 1.8f }, null);
        if (fuerza > 2f) { Fx.Visual("vfx_RockHit", pos, 1.5f); Particulas.Tierra(pos,1f,Mathf.Min(fuerza/3f,2f)); }
    }

    private static bool Montada(Player p) { VisualMk v=VisualMk.De(p); return v!=null && v.Montada; }
    private void Keep(Player p, Conjunto c, bool want, KeyValuePair<string,HumanBodyBones>[] piezas) {
        if (!want) { Clear(c); return; }
        if (c.Built) return;
        // A set with no pending time builds on the same frame. After an attempt, the next is at
        // least one second later.
        if (c.Since<=0f) c.Since=Time.time;
        if (Time.time>=c.Since) { c.Since=Time.time+1f; Build(p,c,piezas); }
    }

    private void Build(Player p, Conjunto c, KeyValuePair<string,HumanBodyBones>[] piezas) {
        Animator an=p.GetComponentInChildren<Animator>();
        if (an==null) return;
        // Only the first build records the original mode. Later builds would otherwise record
        // AlwaysAnimate.
        if (_animator==null) { _animator=an; _originalCulling=an.cullingMode; }
        an.cullingMode=AnimatorCullingMode.AlwaysAnimate;
        if (piezas==null) return;
        foreach (KeyValuePair<string,HumanBodyBones> pz in piezas) {
            var m=ArmaduraMk1.Piece(pz.Key);
            // A mesh not yet loaded discards everything built in this pass, so Built stays false
            // and Keep retries.
            if (m.Mesh==null) { Clear(c); return; }                             // aún cargando
            GameObject go=new GameObject("MT_Mk1_"+pz.Key); go.layer=p.gameObject.layer;
            if (!Mk1Rig.Attach(go,p,pz.Value,pz.Key)) {
                UnityEngine.Object.Destroy(go); Clear(c);
                // A failed attach is retried every second, but the warning is logged at most once
                // every 10 s.
                if (Time.time>=_nextBuildWarning) {
                    _nextBuildWarning=Time.time+10f;
                    MTMagiaPlugin.Log.LogWarning("Mk-I: no se pudo vincular "+pz.Key+"; se conserva el cuerpo visible");
                }
                return;
            }
            go.AddComponent<MeshFilter>().sharedMesh=m.Mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials=m.Mats;
            Colocar(go.transform,pz.Key);
            c.Pieces.Add(go);
        }
    }
    private static void Colocar(Transform t, string pieza) {
        Vector3 giro, pos; float esc;
        if (pieza=="escudo") { giro=MTMagiaPlugin.Mk1EscudoGiro.Value; pos=MTMagiaPlugin.Mk1EscudoPos.Value; esc=MTMagiaPlugin.Mk1EscudoEscala.Value; }
        else if (pieza=="canon") { giro=MTMagiaPlugin.Mk1CanonGiro.Value; pos=MTMagiaPlugin.Mk1CanonPos.Value; esc=MTMagiaPlugin.Mk1CanonEscala.Value*ArmaduraMk1.ConArmadura(Player.m_localPlayer); }
        else return;
        // The rotation comes first, so the position offset is applied in the piece's rotated
        // frame.
        t.rotation=t.rotation*Quaternion.Euler(giro);
        t.position+=t.rotation*pos;
        t.localScale*=esc;      // el tamaño visual se fija al construir; cambiarlo al vuelo → «Rehacer prendas»
    }

    /// <summary>
    /// Calor del cañón en el propio cañón visible: el brillo rojo y la luz crecen con el calor.
    /// </summary>
    private void CanonRojo() {
        if (CanonPiece==null) {
            if (_luzCalor!=null) UnityEngine.Object.Destroy(_luzCalor.gameObject);
            _canonRsDe=null;
            return;
        }
        // Renderers and the light are tied to one cannon instance and are rebuilt when CanonPiece
        // changes. -1 forces the colour to be reapplied.
        if (_canonRsDe!=CanonPiece) {                       // el cañón es otro (o se acaba de construir): reanclar la luz
            if (_luzCalor!=null) UnityEngine.Object.Destroy(_luzCalor.gameObject);
            _canonRsDe=CanonPiece; _canonRs=CanonPiece.GetComponentsInChildren<Renderer>(true);
            _calorPuesto=-1f;
            GameObject luz=new GameObject("MT_CalorCanon");
            luz.transform.SetParent(CanonPiece,false);
            MeshFilter mf=CanonPiece.GetComponent<MeshFilter>();
            if (mf!=null && mf.sharedMesh!=null) luz.transform.localPosition=mf.sharedMesh.bounds.center;   // la luz, en el centro del cañón
            _luzCalor=PRIRONOR.Core.Vfx.LucesMagicas.Registrar(luz.AddComponent<Light>());
            _luzCalor.type=LightType.Point; _luzCalor.shadows=LightShadows.None;
            _luzCalor.color=new Color(1f,0.16f,0.035f); _luzCalor.intensity=0f;
        }
        float c=Mk1Canon.Nivel();
        // Light changes every frame, even when the tint is skipped. Example: heat 0.5 gives
        // intensity 0.625 and range 2.5.
        _luzCalor.intensity=2.5f*c*c; _luzCalor.range=1.5f+2f*c;
        // Changes under 0.02 are skipped, but a drop to exactly 0 is still written once so no red
        // is left behind.
        if (Mathf.Abs(c-_calorPuesto)<0.02f && (c!=0f || _calorPuesto==0f)) return;   // el último 0 ya está aplicado
        _calorPuesto=c;
        // Mezcla el tinte del modelo con rojo según el calor.
        Color color=MTMagiaPlugin.Mk1Tinte.Value, calor=Color.Lerp(color, new Color(1f,0.22f,0.10f,color.a), c);
        Color emi=new Color(1f,0.25f,0.05f)*(c*c*2f);
        foreach (Renderer r in _canonRs) {
            if (r==null) continue;
            // Reading the block first keeps properties already set on that renderer alongside the
            // two colours.
            r.GetPropertyBlock(_mpbCanon);
            _mpbCanon.SetColor(IdColor,calor); _mpbCanon.SetColor(IdEmision,emi);
            r.SetPropertyBlock(_mpbCanon);
        }
    }

    /// <summary>Montar/desmontar la armadura: destello de energía mágica.</summary>
    internal static void Destello(Player p, bool poner) {
        if (p==null) return;
        Vector3 pos=p.transform.position;
        // Explosión de polvo de luz
        Particulas.Spawn(pos + Vector3.up*1.1f, new Particulas.Config{
            ColorA = new Color(0.45f,0.85f,1f,LuzNocheIntensidad), ColorB = new Color(0.8f,0.95f,1f,0.7f),
            LifeMin = 0.6f, LifeMax = 1.3f, SpeedMin = 0.5f, SpeedMax = poner ? 2.5f : 3.5f,
            SizeMin = 0.05f, SizeMax = 0.16f, Gravity = poner ? -0.4f : 0.2f,
            Radius = 0.9f, Additive = true, Burst = 90, Grow = 0.3f }, null);
        // Ondas
        Particulas.Spawn(pos + Vector3.up*0.1f, new Particulas.Config{
            ColorA = new Color(0.4f,0.8f,1f,0.6f), ColorB = new Color(0.6f,0.9f,1f,0.4f),
            LifeMin = 0.5f, LifeMax = 0.8f, SpeedMin = 2f, SpeedMax = 3f, SizeMin = 0.2f, SizeMax = 0.35f,
            Radius = 0.3f, Hemisphere = true, Additive = true, Burst = 40, Grow = 2f }, null);
        // Flash de luz
        Light luz = PRIRONOR.Core.Vfx.LucesMagicas.Registrar(new GameObject("MT_Mk1_destello").AddComponent<Light>());
        luz.transform.position = pos + Vector3.up*1.2f;
        luz.color = new Color(0.5f,0.85f,1f); luz.range = 6f;
        luz.intensity = 3f;
        // The flash light exists for 0.4 s.
        UnityEngine.Object.Destroy(luz.gameObject, 0.4f);
        Fx.Visual("fx_StaffShield_Hit", pos+Vector3.up*1f, 1.2f);
    }

    /// <summary>
    /// Luz nocturna (Mk-I VC): destello azul suavísimo por la noche, solo con
    /// la armadura puesta; de día o sin ella, apagado.
    /// </summary>
    private void LuzNocturna(Player p, bool worn) {
        bool noche = worn && EnvMan.instance!=null && EnvMan.IsNight();
        // The light is only created when it is needed at night. As a child of the player, it
        // follows them without per-frame positioning.
        if (_luzNoche==null) {                                       // hijo del jugador: le sigue sola
            if (!noche || p==null) return;
            GameObject go=new GameObject("MT_Mk_LuzNoche");
            go.transform.SetParent(p.transform,false); go.transform.localPosition=new Vector3(0f,1.4f,0.25f);
            _luzNoche=go.AddComponent<Light>();
            _luzNoche.type=LightType.Point;
            _luzNoche.color=new Color(0.35f,0.6f,1f);                // azul frío: neutro, sin el halo rojo del fuego
            _luzNoche.range=LuzNocheAlcance;
            _luzNoche.shadows=LightShadows.None;
            _luzNoche.intensity=0f;
        }
        // A light parented to a previous player, or left with no player, is destroyed. It is
        // created again on a later night frame.
        if (_luzNoche.transform.parent != (p!=null?p.transform:null)) {
            UnityEngine.Object.Destroy(_luzNoche.gameObject); _luzNoche=null; return;   // el dueño cambió
        }
        float tgt = noche ? LuzNocheIntensidad : 0f;
        // 0.6 per second, so fading from 0 to 0.9 takes 1.5 s.
        _luzNoche.intensity = Mathf.MoveTowards(_luzNoche.intensity, tgt, Time.deltaTime*0.6f);  // fundido lento
        _luzNoche.enabled   = _luzNoche.intensity>0.01f;
    }

    /// <summary>
    /// Resetting Since lets the next Keep build immediately instead of waiting out a retry delay.
    /// </summary>
    private void Clear(Conjunto c) { foreach (GameObject g in c.Pieces) if (g!=null) UnityEngine.Object.Destroy(g); c.Pieces.Clear(); c.Since=0f; }
}
}
