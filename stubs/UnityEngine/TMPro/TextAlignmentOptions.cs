// Stand-in for TextMesh Pro's TextAlignmentOptions.
namespace TMPro
{
    /// <summary>
    /// Only the nine basic anchors; TextMesh Pro also has justified and baseline options.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028
    }
}
