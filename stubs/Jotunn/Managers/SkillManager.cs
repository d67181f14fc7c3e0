// Stand-in for Jotunn's SkillManager.
namespace Jotunn.Managers
{
    public class SkillManager
    {
    }
}
