// Stand-in for Jotunn's SkillConfig: a mod skill; its SkillType (UID) is the stable hash of the identifier.
using System;
using UnityEngine;
namespace Jotunn.Configs
{
    public class SkillConfig
    {
        private string _identifier;

        public string Identifier
        {
            get { return _identifier; }
            set
            {
                _identifier = value;
                UID = (Skills.SkillType)Math.Abs(value.GetStableHashCode());
            }
        }

        public Skills.SkillType UID { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public float IncreaseStep { get; set; } = 1f;
    }
}
