// Stand-in for the game's player (Il2CppScheduleOne.PlayerScripts): the local player and its collider, movement,
// camera (open menus, shake, field of view, look ray), inventory (hotbar, adding, equipping) and first-person arms.
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local;
        public CapsuleCollider CapCol;
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public CharacterController Controller;
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public Il2CppSystem.Collections.Generic.List<string> activeUIElements = new Il2CppSystem.Collections.Generic.List<string>();
        public Camera Camera;
        public Animator Animator;
        public bool fovOverriden;
        public float ShakeIntensity;
        public float ShakeDuration;

        public void StartCameraShake(float intensity, float duration, bool decreaseOverTime)
        {
            ShakeIntensity = intensity;
            ShakeDuration = duration;
        }

        public void OverrideFOV(float fov, float tweenTime)
        {
            fovOverriden = true;
            if (Camera != null) Camera.fieldOfView = fov;
        }

        public void StopFOVOverride(float tweenTime) { fovOverriden = false; }

        /// <summary>
        /// The nearest collider on the mask (triggers only when included) whose centre lies within range ahead of the camera and within radius
        /// (plus half a metre of body) of the look line.
        /// </summary>
        public bool LookRaycast(float range, ref RaycastHit hit, LayerMask layerMask, bool includeTriggers = true, float radius = 0f)
        {
            Vector3 from = transform.position, dir = transform.forward;
            Collider best = null;
            float bestAlong = float.MaxValue;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (c.isTrigger && !includeTriggers) || c.gameObject == gameObject || (layerMask.value & (1 << c.gameObject.layer)) == 0) continue;
                Vector3 to = c.transform.position - from;
                float along = Vector3.Dot(to, dir);
                if (along < 0f || along > range || along >= bestAlong) continue;
                if ((to - dir * along).magnitude > radius + 0.5f) continue;
                best = c;
                bestAlong = along;
            }
            if (best == null) return false;
            hit = new RaycastHit { collider = best, point = from + dir * bestAlong, distance = bestAlong };
            return true;
        }
    }

    public partial class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public ItemSlot equippedSlot;
        public System.Collections.Generic.List<ItemSlot> hotbarSlots = new System.Collections.Generic.List<ItemSlot>();
        GameObject _held;

        /// <summary>Puts the item into the first hotbar slot with room for it; false when none has.</summary>
        public bool AddItemToInventory(ItemInstance item)
        {
            foreach (var slot in hotbarSlots)
            {
                if (slot.GetCapacityForItem(item) < item.Quantity) continue;
                if (slot.ItemInstance == null) slot.ItemInstance = item;
                else slot.ChangeQuantity(item.Quantity);
                return true;
            }
            return false;
        }

        /// <summary>Takes the slot's item in hand (null puts it away): a copy of its equippable goes into the arms' right hand.</summary>
        public void Equip(ItemSlot slot)
        {
            if (_held != null) Object.Destroy(_held);
            _held = null;
            equippedSlot = slot;
            var equippable = slot?.ItemInstance?.Definition?.Equippable;
            var hand = ViewmodelAvatar.Instance != null ? ViewmodelAvatar.Instance.RightHandContainer : null;
            if (equippable != null && hand != null) _held = Object.Instantiate(equippable.gameObject, hand);
        }
    }

    /// <summary>The first-person arms, with the container the held item hangs from.</summary>
    public class ViewmodelAvatar : Singleton<ViewmodelAvatar>
    {
        public Animator Animator;
        public Transform RightHandContainer;
    }
}
