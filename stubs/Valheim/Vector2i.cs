// Stand-in for Valheim's Vector2i (assembly_valheim): a pair of whole numbers (zone and grid coordinates).
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}
