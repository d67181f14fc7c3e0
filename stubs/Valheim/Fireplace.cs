// Stand-in for Valheim's Fireplace (assembly_valheim): a fire that burns its fuel (kept in the ZDO) over time;
// while it burns its enabled object (heat area, light) is on.
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 5000f;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public EffectList m_fuelAddedEffects = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid())
            return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        UpdateState();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid())
            return;
        if (m_nview.IsOwner() && !m_infiniteFuel)
        {
            // Fuel burns only while frames run here, so time spent away never counts; the game
            // stores a last-update time in the ZDO and burns the whole gap.
            float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            if (fuel > 0f)
                m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        }
        UpdateState();
    }

    private void UpdateState()
    {
        if (m_enabledObject != null)
        {
            bool arde = IsBurning();
            if (m_enabledObject.activeSelf != arde)
                m_enabledObject.SetActive(arde);
        }
    }

    public bool IsBurning()
    {
        if (m_infiniteFuel)
            return true;
        if (m_nview == null || !m_nview.IsValid())
            return false;
        return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f;
    }

    // Puts that much fuel in, up to the maximum.
    public void AddFuel(float fuel)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        float ahora = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(ahora + fuel, 0f, m_maxFuel));
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
        UpdateState();
    }
}
