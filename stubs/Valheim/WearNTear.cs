// Stand-in for Valheim's WearNTear (assembly_valheim): a piece's health; damage wears it down until it breaks.
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    public System.Action m_onDestroyed;

    private ZNetView m_nview;
    private List<Renderer> m_renderers;
    private Heightmap.Biome m_biome = Heightmap.Biome.None;
    private float m_siguienteDesgaste;
    private bool m_resaltado;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_renderers = new List<Renderer>(GetComponentsInChildren<Renderer>(true));
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    /// <summary>
    /// Every second this stub only refreshes the biome: m_noRoofWear and m_noSupportWear are never
    /// read, and no rain or support wear happens as it does in the game.
    /// </summary>
    private void Update()
    {
        if (Time.time < m_siguienteDesgaste)
            return;
        m_siguienteDesgaste = Time.time + 1f;
        UpdateWear(Time.time);
    }

    public float GetHealth()
    {
        if (m_nview == null || !m_nview.IsValid())
            return m_health;
        return m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
    }

    public void OnPlaced()
    {
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    // Marks the piece as picked for a moment (nothing is drawn).
    public void Highlight()
    {
        m_resaltado = true;
        CancelInvoke(nameof(ResetHighlight));
        Invoke(nameof(ResetHighlight), 0.2f);
    }

    private void ResetHighlight()
    {
        m_resaltado = false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid())
            return;
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        // The hit's total damage is applied unchanged; the game's WearNTear first applies the
        // piece's damage modifiers.
        float dano = hit.GetTotalDamage();
        if (dano <= 0f)
            return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        ApplyDamage(dano);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return false;
        float vida = GetHealth();
        if (vida <= 0f)
            return false;
        vida -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, vida);
        if (vida <= 0f)
            Destroy();
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid())
            return;
        UpdateBiome();
    }

    // The biome the piece stands in (its look follows it).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateBiome()
    {
        Heightmap hm = Heightmap.FindHeightmap(transform.position);
        m_biome = hm != null ? hm.GetBiome(transform.position) : Heightmap.Biome.None;
    }

    public void Destroy()
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        GetComponent<Piece>()?.DropResources();
        m_onDestroyed?.Invoke();
        if (m_nview != null && m_nview.IsValid())
            m_nview.Destroy();
        else
            Object.Destroy(gameObject);
    }
}
