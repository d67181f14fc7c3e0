// Stand-in for Jotunn's RequirementConfig.
namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig() { }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        /// <summary>The game's requirement, with the item looked up in ObjectDB (null when the item does not exist).</summary>
        public Piece.Requirement GetRequirement()
        {
            UnityEngine.GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Item) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Logger.LogWarning("Requirement item " + Item + " not found");
                return null;
            }
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }
}
