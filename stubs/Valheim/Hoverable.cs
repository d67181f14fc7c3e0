// Stand-in for Valheim's Hoverable (assembly_valheim): something that shows a text when the player looks at it.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
