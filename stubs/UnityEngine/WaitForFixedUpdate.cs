// Stand-in for Unity's WaitForFixedUpdate: a coroutine resumes after the next FixedUpdate step.
namespace UnityEngine
{
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }
}
