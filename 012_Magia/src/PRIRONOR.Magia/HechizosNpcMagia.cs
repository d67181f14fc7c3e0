/*
 * Adapts the NPC spell interface to the spell book. Each call passes its arguments unchanged to
 * SpellBook and returns the book's success flag.
 */
using PRIRONOR.Core.Npc;

namespace PRIRONOR.Magia
{
    /// <summary>Lets NPCs cast and recite spells through the spell book.</summary>
    internal sealed class HechizosNpcMagia : IHechizosNpc
    {
        public bool Lanzar(string hechizo, Character actor, Character objetivo, float poder)
        {
            return SpellBook.CastNpc(hechizo, actor, objetivo, poder);
        }

        public bool Recitar(string hechizo, Character actor, float segundos)
        {
            return SpellBook.RecitarNpc(hechizo, actor, segundos);
        }
    }
}
