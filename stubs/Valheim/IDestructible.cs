// Stand-in for Valheim's IDestructible (assembly_valheim): something hits can damage (trees, rocks, pieces, breakables).
public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}
