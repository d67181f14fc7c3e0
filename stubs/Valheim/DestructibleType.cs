// Stand-in for Valheim's DestructibleType (assembly_valheim): what kind of thing an IDestructible is.
[System.Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }
