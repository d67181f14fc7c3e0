// Stand-in for Jotunn's CustomStatusEffect: a status effect a mod adds to ObjectDB (through the ItemManager).
namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; set; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public override string ToString() => StatusEffect != null ? StatusEffect.name : "<null>";
    }
}
