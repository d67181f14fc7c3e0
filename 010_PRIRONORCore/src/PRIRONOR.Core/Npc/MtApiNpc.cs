/*
 * Shared NPC vocabulary: enums for archetype, combat reaction, specialty, emotion, conduct, trade,
 * cut and area shapes and intention priority, plus interfaces for NPC techniques, spells, a path
 * between two points and intention providers. The technique and spell methods each return a bool
 * result.
 */
namespace PRIRONOR.Core.Npc
{
    public enum TipoArquetipo { Aldeano, Guardia, Aventurero, Bandido }

    public enum ReaccionCombate { Nada, Guardia, Esquiva }

    public enum EspecialidadCombate { Ninguna, DiosNorte, DiosAgua, DiosEspada, Muralla, Halcon, Archimago, Santo }

    public enum EstadoEmocional { Normal, EnfurecidoPorVenganza, DeLuto, Aterrorizado, Aliviado }

    public enum ArquetipoConducta { Aventurero, Marcial, Solemne, Huidizo }

    public enum Oficio { Infanteria, Arquero, Capitan, Maestro, Mercader, Forajido, Aventurero, Aldeano, Espadero, Armero, Mago }

    public enum TajoNpc { Aire, LunaCreciente }
    public enum FormaAreaNpc { Tormenta, Danza, Onda, Cupula, Paso }

    /// <summary>
    /// Members run from 0 to 4 in declared order, RetornoForzado first and Ocio last.
    /// </summary>
    public enum PrioridadIntencion { RetornoForzado, Combate, Alerta, TrabajoGuardia, Ocio }

    public interface ITecnicasNpc
    {
        bool Tajo(Character actor, Character objetivo, float poder);
        bool TajoDir(Character actor, UnityEngine.Vector3 direccion, float poder, TajoNpc tajo);
        bool Area(Character actor, UnityEngine.Vector3 centro, float radio, FormaAreaNpc forma);
    }

    public interface IHechizosNpc
    {
        bool Lanzar(string hechizo, Character actor, Character objetivo, float poder);
        bool Recitar(string hechizo, Character actor, float segundos);
    }

    public interface IPasoNpc
    {
        void Rastro(Character actor, UnityEngine.Vector3 desde, UnityEngine.Vector3 hasta);
    }

    public interface IProveedorIntencionNpc
    {
        PrioridadIntencion Prioridad { get; }
        /// <summary>
        /// Each provider receives the arbiter plus the NPC's MonsterAI and Humanoid, and returns a
        /// bool result.
        /// </summary>
        bool IntentarEjecutar(ArbitroIntencionNpc arbitro, MonsterAI ai, Humanoid humanoid);
    }
}
