// Stand-in for Unity's HumanBodyBones: the humanoid bones (values as in Unity).
namespace UnityEngine
{
    /// <summary>
    /// Unity also has toes, eyes, jaw and fingers, values 19 to 53.
    /// </summary>
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14,
        LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, UpperChest = 54, LastBone = 55
    }
}
