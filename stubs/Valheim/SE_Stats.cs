// Stand-in for Valheim's SE_Stats (assembly_valheim): a status effect that changes the character's damage modifiers while it lasts.
using System.Collections.Generic;

public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        modifiers.Apply(m_mods);
    }
}
