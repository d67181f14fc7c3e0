// Stand-in for Valheim's Trader (assembly_valheim): the members the project calls or patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public string m_tooltip = "";
        public Sprite m_icon;
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public bool m_levelUpEffect;
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    public string m_name = "Haldor";
    public List<TradeItem> m_items = new List<TradeItem>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    // What the trader offers now: every item whose world key (if any) has been set.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems()
    {
        List<TradeItem> lista = new List<TradeItem>();
        foreach (TradeItem item in m_items)
            if (item != null && (string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
                lista.Add(item);
        return lista;
    }

    public EffectList m_randomBuyFX = new EffectList();

    // After a purchase the trader reacts (the store calls it).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnBought(TradeItem item)
    {
        m_randomBuyFX.Create(transform.position, Quaternion.identity);
        if (item != null && Player.m_localPlayer != null) item.m_buyPlayerEffects.Create(Player.m_localPlayer.transform.position, Quaternion.identity);
    }

    // E opens the trader's shop; holding E does nothing (the game's Trader.Interact returns false either way).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (StoreGui.instance != null) StoreGui.instance.Show(this);
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");

    public string GetHoverName() => Localization.instance.Localize(m_name);
}
