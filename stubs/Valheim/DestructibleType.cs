// Stand-in for Valheim's DestructibleType (assembly_valheim): what kind of thing a Destructible is.
[System.Flags]
public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4,
    Everything = Default | Tree | Character,
}
