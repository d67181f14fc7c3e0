// Stand-in for Jotunn's PieceConfig.
using System.Collections.Generic;
using UnityEngine;
namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(RequirementConfig requirementConfig)
        {
            if (requirementConfig == null)
                return;
            var lista = new List<RequirementConfig>(Requirements ?? new RequirementConfig[0]) { requirementConfig };
            Requirements = lista.ToArray();
        }

        /// <summary>Writes the config into the prefab's Piece (requirements are resolved when the piece is registered).</summary>
        public void Apply(GameObject prefab)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
                return;
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Icon != null) piece.m_icon = Icon;
            // A Category that is not a Piece.PieceCategory name is ignored here, whereas Jotunn
            // can register such a name as a custom category.
            if (!string.IsNullOrEmpty(Category) && System.Enum.TryParse(Category, out Piece.PieceCategory cat))
                piece.m_category = cat;
        }
    }
}
