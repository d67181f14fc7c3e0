// Stand-in for TextMesh Pro's TextMeshProUGUI: a UI text.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
