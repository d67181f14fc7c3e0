using System;
using System.Collections.Generic;
using BepInEx;
using PRIRONOR.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Ojos;

/// <summary>
/// Una silueta fantasma de la criatura que adelanta su ataque.
///
/// Es una copia del avatar de la criatura, sin nada más que la malla y el Animator, pintada
/// con un material transparente. Sigue a la criatura y se apaga cuando deja de atacar.
/// </summary>
public class Fantasma : MonoBehaviour
{
    private const float FadeIn = 0.1f;
    private const float FadeOut = 0.2f;
    private const float MaxVida = 2.5f;
    private const float MinVida = 0.3f;

    /// <summary>
    /// Pooled copies are keyed by prefab name, because a copy only fits creatures of the same kind.
    /// </summary>
    private static readonly Dictionary<string, Stack<Fantasma>> Pool = new();
    private static readonly List<Fantasma> Activos = new();

    // Lo que se queda en la copia; todo lo demás se arranca.
    private static readonly Type[] Conservar =
    {
        typeof(Transform), typeof(Animator), typeof(SkinnedMeshRenderer), typeof(MeshRenderer), typeof(MeshFilter), typeof(LODGroup)
    };

    private static GameObject _almacen;
    /// <summary>
    /// Keys that failed once are never tried again for the whole session.
    /// </summary>
    private static readonly HashSet<string> NoCopiable = new();
    private string _key;
    private Character _objetivo;
    private Transform _visualObjetivo;
    private Transform _copia;
    private Animator _anim;
    private Material _mat;
    private float _edad;
    private float _distancia;
    private float _alfaFin = -1f;

    public static bool Mostrar(Character c, string trigger, float distancia)
    {
        var key = Utils.GetPrefabName(c.gameObject);
        if (NoCopiable.Contains(key)) return false;

        // A creature that already has a ghost gets that ghost restarted, never a second one.
        foreach (var f in Activos)
            if (f._objetivo == c) { f.Iniciar(c, trigger, distancia); return true; }

        if (Activos.Count >= MTOjosPlugin.PrevMaxSiluetas.Value)
        {
            // No caben más: se quita la más lejana, si está más lejos que esta.
            Fantasma peor = null;
            foreach (var f in Activos)
                if (peor == null || f._distancia > peor._distancia) peor = f;

            // On a tie the existing ghost stays and the new one is refused.
            if (peor == null || peor._distancia <= distancia) return false; // esta se queda fuera
            peor.Devolver();
        }

        var nueva = Sacar(key, c);
        if (nueva == null)
        {
            // No probar otra vez con esa criatura nunca más.
            NoCopiable.Add(key);
            MTOjosPlugin.Log.LogInfo($"Previsión: '{key}' no se puede copiar; se usa la marca de suelo.");
            return false;
        }
        nueva.Iniciar(c, trigger, distancia);
        return true;
    }

    /// <summary>Devuelve al pool todas las que haya vivas.</summary>
    public static void TerminarTodos()
    {
        // This loops backwards because Devolver removes entries from Activos.
        for (var i = Activos.Count - 1; i >= 0; i--) Activos[i].Devolver();
    }

    public static void VaciarPool()
    {
        TerminarTodos();
        foreach (var s in Pool.Values)
            foreach (var f in s)
                if (f) Destroy(f.gameObject);
        Pool.Clear();

        if (_almacen) Destroy(_almacen);
        _almacen = null;
    }

    private static Fantasma Sacar(string key, Character c)
    {
        // Entries destroyed while pooled are popped and thrown away.
        if (Pool.TryGetValue(key, out var s))
            while (s.Count > 0)
            {
                var f = s.Pop();
                if (f) return f;
            }
        // Any exception while copying counts as not copyable, and the key is blacklisted by the
        // caller.
        try
        {
            return Construir(key, c);
        }
        catch (Exception e)
        {
            MTOjosPlugin.Log.LogWarning($"Previsión: error copiando '{key}': {e.Message}");
            return null;
        }
    }

    private static Fantasma Construir(string key, Character c)
    {
        var anim = c.GetComponentInChildren<Animator>();
        // Without an animator and controller, the attack cannot be played.
        if (anim == null || anim.runtimeAnimatorController == null) return null;

        if (!_almacen)
        {
            _almacen = new GameObject("MT_Ojos_Almacen");
            _almacen.SetActive(false);
        }

        // The store is inactive, so the copy's scripts get no Awake or OnEnable before they are
        // stripped.
        var copia = Instantiate(anim.gameObject, _almacen.transform);
        copia.name = "copia";

        // Se arranca todo lo que no se conserva. Varias pasadas: un componente que otro
        // exige no se deja quitar hasta que se ha quitado el otro.
        for (var pasada = 0; pasada < 3; pasada++)
          foreach (var comp in copia.GetComponentsInChildren<Component>(true))
            if (comp != null && !EsConservado(comp))
            {
                if (comp is ParticleSystem or ParticleSystemRenderer)
                {
                    // A particle system goes with its whole GameObject, unless that object is the
                    // copy's root.
                    if (comp.gameObject != copia) DestroyImmediate(comp.gameObject);
                    continue;
                }

                // A failure to destroy a component is logged only once under this key.
                try { DestroyImmediate(comp); } catch (Exception e) { AvisoUnaVez.Log("Fantasma:92", e); }
            }

        // Lo que no se ha dejado quitar se apaga: sin choques, sin sonido, sin luz.
        foreach (var col in copia.GetComponentsInChildren<Collider>(true))
            if (!EsConservado(col)) { col.enabled = false; col.isTrigger = true; }
        foreach (var rb in copia.GetComponentsInChildren<Rigidbody>(true))
            if (!EsConservado(rb)) { rb.isKinematic = true; rb.detectCollisions = false; }
        foreach (var au in copia.GetComponentsInChildren<AudioSource>(true))
            if (!EsConservado(au)) { au.mute = true; au.enabled = false; }
        foreach (var lt in copia.GetComponentsInChildren<Light>(true))
            if (!EsConservado(lt)) lt.enabled = false;

        // The Animator is kept, so it stays enabled here.
        foreach (var b in copia.GetComponentsInChildren<Behaviour>(true))
            if (!EsConservado(b)) b.enabled = false;

        // One material is shared by every renderer of the copy. The ghost owns it and destroys it
        // in OnDestroy.
        var mat = Transparente.Nuevo(Color.clear);
        if (mat == null) { Destroy(copia); return null; }

        var rs = 0;
        // Los de partículas se saltan.
        foreach (var rend in copia.GetComponentsInChildren<Renderer>(true))
        {
            if (rend is ParticleSystemRenderer) continue;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            var mats = new Material[rend.sharedMaterials.Length];
            for (var i = 0; i < mats.Length; i++) mats[i] = mat;
            rend.sharedMaterials = mats;
            // This lets the bounds follow the animated pose, so the ghost is not culled.
            if (rend is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true;
            rs++;
        }
        // A copy with nothing left to draw is discarded and counts as not copyable.
        if (rs == 0) { Destroy(copia); Destroy(mat); return null; }

        var anim2 = copia.GetComponent<Animator>();
        // With root motion off, the copy stays where Seguir places it. With events off, animation
        // events cannot call into stripped scripts.
        anim2.applyRootMotion = false;
        anim2.fireEvents = false;
        anim2.cullingMode = AnimatorCullingMode.AlwaysAnimate;

        var raiz = new GameObject("MT_Fantasma_" + key);
        // The root stays hidden until Iniciar activates it.
        raiz.SetActive(false);
        var f = raiz.AddComponent<Fantasma>();
        f._key = key;
        f._mat = mat;
        f._anim = anim2;
        f._copia = copia.transform;
        copia.transform.SetParent(raiz.transform, false);
        return f;
    }

    private static bool EsConservado(Component comp)
    {
        var t = comp.GetType();
        foreach (var a in Conservar)
            if (a.IsAssignableFrom(t)) return true;
        return false;
    }

    private void Iniciar(Character c, string trigger, float distancia)
    {
        _objetivo = c;
        var visual = c.GetComponentInChildren<Animator>();
        _visualObjetivo = visual.transform;
        _distancia = distancia;
        _edad = 0;
        _alfaFin = -1;

        // The Contains check keeps a restart from adding the ghost to Activos twice.
        if (!Activos.Contains(this)) Activos.Add(this);

        Seguir();
        gameObject.SetActive(true);

        // Desde el principio del controlador, con el trigger del ataque, y adelantada.
        _anim.Rebind();
        _anim.speed = MTOjosPlugin.PrevVelocidad.Value;
        _anim.Update(0);
        _anim.SetTrigger(trigger);
        _anim.Update(MTOjosPlugin.PrevAdelanto.Value);
        // The ghost starts invisible and fades in over the first 0.1 seconds.
        PonerAlfa(0f);
    }

    private void LateUpdate()
    {
        if (_objetivo == null || _visualObjetivo == null || _objetivo.IsDead() || !_objetivo.gameObject.activeInHierarchy)
        {
            Devolver();
            return;
        }

        _edad += Time.deltaTime;
        Seguir();

        // Fade-out never starts before 0.3 seconds and always starts by 2.5 seconds. With the 0.2
        // second fade, a ghost lives at most about 2.7 seconds.
        if (_alfaFin < 0) // empieza a apagarse cuando la criatura deja de atacar, o al pasar MaxVida
            if ((_edad > MinVida && !_objetivo.InAttack()) || _edad > MaxVida)
                _alfaFin = _edad;

        float a;
        if (_alfaFin >= 0)
        {
            // For example, 0.1 seconds into the fade gives an alpha of 0.5.
            a = 1f - (_edad - _alfaFin) / FadeOut;
            if (a <= 0) { Devolver(); return; }
        }
        else
        {
            a = Mathf.Clamp01(_edad / FadeIn);
        }
        PonerAlfa(a);
    }

    private void Seguir()
    {
        // La raíz sigue al avatar de la criatura; la copia va en su sitio dentro, a su escala.
        transform.SetPositionAndRotation(_visualObjetivo.position, _visualObjetivo.rotation);
        _copia.localPosition = Vector3.zero;
        _copia.localRotation = Quaternion.identity;
        // The root is created at unit scale, so the copy's local scale becomes the creature's
        // world scale.
        _copia.localScale = _visualObjetivo.lossyScale;
    }

    private void PonerAlfa(float a)
    {
        var col = MTOjosPlugin.PrevColor.Value;
        // The configured opacity caps the alpha. For example, a full fade-in with opacity 0.4
        // gives an alpha of 0.4.
        col.a = a * MTOjosPlugin.PrevOpacidad.Value;
        _mat.color = col;
        Transparente.Tinte(_mat, col);
    }

    private void Devolver()
    {
        Activos.Remove(this);
        _objetivo = null;
        _visualObjetivo = null;
        // A destroyed ghost is still taken off Activos first, but it is not pooled.
        if (!this) return; // ya destruida

        gameObject.SetActive(false);
        if (!Pool.TryGetValue(_key, out var s)) Pool[_key] = s = new Stack<Fantasma>();
        // The Contains check keeps a second Devolver call from pushing the same ghost twice.
        if (!s.Contains(this)) s.Push(this);
    }

    private void OnDestroy()
    {
        Activos.Remove(this);
        // The shared material belongs to this ghost alone.
        if (_mat) Destroy(_mat);
    }
}
