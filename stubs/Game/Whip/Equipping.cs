// Stand-in for the game's held items (Il2CppScheduleOne.Core.Items.Framework, Il2CppScheduleOne.Equipping): the
// equippable and its first-person viewmodel and melee kinds, holding the values set on them.
using UnityEngine;
using Il2CppScheduleOne.Audio;

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public class Equippable : MonoBehaviour
    {
        public bool CanInteractWhenEquipped = true;
        public bool CanPickUpWhenEquipped = true;
    }
}

namespace Il2CppScheduleOne.Equipping
{
    public class Equippable_AvatarViewmodel : Core.Items.Framework.Equippable
    {
        public RuntimeAnimatorController AnimatorController;
        public Vector3 ViewmodelAvatarOffset;
        public Vector3 ViewmodelAvatarRotationOffset;
        public string EquipTrigger = string.Empty;
        public float EquipTime;
        public Vector3 localPosition;
        public Vector3 localEulerAngles;
        public Vector3 localScale = Vector3.one;
        /// <summary>The asset path of the body-held model others see, or null for none.</summary>
        public string AvatarEquippable;
    }

    public class Equippable_MeleeWeapon : Equippable_AvatarViewmodel
    {
        public AudioSourceController WhooshSound;
    }
}
