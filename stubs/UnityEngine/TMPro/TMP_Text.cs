// Stand-in for Unity's TMP_Text.
namespace TMPro
{
    public class TMP_Text
    {
    }
}
