// Stand-in for Unity's WaitForEndOfFrame: a coroutine resumes at the end of the frame, after OnGUI.
namespace UnityEngine
{
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }
}
