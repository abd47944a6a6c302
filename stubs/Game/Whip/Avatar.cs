// Stand-in for the game's avatar animation (Il2CppScheduleOne.AvatarFramework.Animation): seated state and flinches
// played on its animator.
using UnityEngine;

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public class AvatarAnimation : MonoBehaviour
    {
        public enum EFlinchType { Light, Heavy }

        public Animator _animator;
        public bool IsSeated;

        public void Flinch(Vector3 forceDirection, EFlinchType flinchType)
        {
            if (IsSeated || _animator == null) return;
            _animator.SetTrigger(flinchType == EFlinchType.Heavy ? "Flinch_Heavy" : "Flinch");
        }
    }
}
