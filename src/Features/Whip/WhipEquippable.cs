using System;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using ActuallyWorkingEmployees.Features.Reliability;

namespace ActuallyWorkingEmployees.Features.Whip;

/// <summary>
/// The held whip, built by borrowing a vanilla equippable rather than from scratch.
///
/// The arm setup (animator controller, viewmodel offsets, equip trigger and time, local
/// transform) is copied off a vanilla melee weapon found in the registry, the whip's own
/// <see cref="WhipItem.ArmOffset"/> and <see cref="WhipItem.ArmRotation"/> are added on top,
/// and the whip model is placed under the template. The template lives under a non-active
/// bank that survives scene loads, and the whip's item definition is pointed at it.
///
/// The left arm is hidden while the whip is in hand, via <see cref="TickLeftArm"/>.
/// </summary>
internal static class WhipEquippable
{
    internal const string ModelName = "AWEWhipModel";

    /// <summary>
    /// The non-active holder the template is built under, kept across scene loads.
    /// </summary>
    private static GameObject? _bank;
    private static GameObject? _template;
    private static Equippable_AvatarViewmodel? _eq;
    private static bool _failed;

    /// <summary>
    /// The donor's own arm offsets, copied off whatever melee weapon the game currently has.
    /// </summary>
    private static Vector3 _donorArmOffset, _donorArmRotation;

    // The left shoulder of the viewmodel avatar, and how to restore it.
    private const string LeftShoulderBone = "mixamorig:LeftShoulder";
    private static Transform? _leftShoulder;
    private static Vector3 _leftShoulderScale;
    private static bool _leftHidden, _leftMissingLogged;

    /// <summary>Whether the left arm is hidden while the whip is equipped.</summary>
    internal static bool HideLeftArm = true;

    /// <summary>True once a held body is installed and ready to show.</summary>
    internal static bool Ready => _template != null;

    /// <summary>
    /// Drop the template and its holder so the next session builds them again.
    /// </summary>
    internal static void ResetSession()
    {
        try
        {
            if (_bank != null)
            {
                UnityEngine.Object.Destroy(_bank);
            }
        }
        catch (Exception ex)
        {
            Core.Caught("whip: destroy the template holder", ex);
        }

        // The fields are cleared even if Destroy threw, so the next session builds again. Hit stop
        // state and the left-arm fields are not touched here.
        _bank = null;
        _template = null;
        _eq = null;
        _failed = false;
    }

    /// <summary>
    /// Hide the first-person left arm while the whip is equipped, restore it otherwise.
    /// The shoulder's scale is forced down every tick while hiding is on. A rebuilt avatar
    /// drops the cached transform, and the next tick looks the shoulder up again.
    /// </summary>
    internal static void TickLeftArm(bool equipped)
    {
        try
        {
            // Unity's null check is true for a destroyed transform, so this catches an avatar
            // rebuilt while the arm was hidden.
            if (_leftHidden && _leftShoulder == null)
            {
                // The avatar was rebuilt under us: nothing to restore, and the
                // next equipped tick hides the fresh shoulder.
                _leftHidden = false;
                Core.Log?.Msg("[Whip] left arm: the avatar was rebuilt, nothing to restore.");
            }

            // This restores when the whip is unequipped and also when HideLeftArm is turned off
            // while the whip is held.
            if (!equipped || !HideLeftArm)
            {
                if (!_leftHidden)
                {
                    return;
                }

                // The shoulder is non-null here, because a hidden state with a missing shoulder
                // was cleared above.
                _leftShoulder!.localScale = _leftShoulderScale;
                _leftHidden = false;
                Core.Log?.Msg("[Whip] left arm restored.");
                return;
            }

            if (_leftShoulder == null)
            {
                var view = Singleton<ViewmodelAvatar>.Instance;
                _leftShoulder = view != null
                    ? FindDeep(view.transform, LeftShoulderBone)
                    : null;
                if (_leftShoulder == null)
                {
                    if (!_leftMissingLogged)
                    {
                        Core.Log?.Warning("[Whip] left arm: no '" + LeftShoulderBone +
                            "' under the viewmodel avatar; the left hand stays visible.");
                    }

                    // The lookup is retried on every equipped tick, but the warning is given once;
                    // ResetSession does not clear this flag.
                    _leftMissingLogged = true;
                    return;
                }
            }

            if (!_leftHidden)
            {
                // The original scale is captured only on the switch to hidden, so a restore never
                // writes back the shrunk scale.
                _leftShoulderScale = _leftShoulder.localScale;
                _leftHidden = true;
                Core.Log?.Msg("[Whip] left arm hidden while the whip is in hand.");
            }

            // This is reapplied every tick, so any reset of the shoulder's scale is undone on the
            // next tick.
            _leftShoulder.localScale = new Vector3(0.0001f, 0.0001f, 0.0001f);
        }
        catch (Exception ex)
        {
            Core.Caught("whip: hide or restore the left arm", ex);
        }
    }

    /// <summary>
    /// This is a depth-first search in child order that returns the first transform with the exact
    /// name, or null.
    /// </summary>
    private static Transform? FindDeep(Transform root, string name)
    {
        if (root.name == name)
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            var found = FindDeep(root.GetChild(i), name);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>Build the template, once per game session.</summary>
    internal static void EnsureInstalled(GameObject? model)
    {
        // A failed install is not retried until ResetSession clears _failed; a missing model or
        // avatar simply returns, and the next call tries again.
        if (_failed || _template != null || model == null)
        {
            return;
        }

        try
        {
            var view = Singleton<ViewmodelAvatar>.Instance;
            // The avatar is not ready yet, so return without marking failure and retry on a later
            // call.
            if (view == null || view.Animator == null || view.RightHandContainer == null)
            {
                return;
            }

            var donor = FindDonor();
            if (donor == null)
            {
                _failed = true;
                return;
            }

            _bank = new GameObject("AWEEquippableTemplates");
            // The bank is made inactive before anything goes under it, so the template, its model
            // and its sound clones stay inactive in the hierarchy and never run or play where they
            // sit.
            _bank.SetActive(false);
            // This keeps the holder across scene loads; only ResetSession destroys it, and that
            // also takes the template and everything cloned under it.
            UnityEngine.Object.DontDestroyOnLoad(_bank);
            _template = new GameObject("AWEWhipEquippable");
            _template.transform.SetParent(_bank.transform, false);
            // The template's own active flag is on, so copies of it made under an active parent
            // come out active even though the template itself sits in an inactive bank.
            _template.SetActive(true);

            var created = _template.AddComponent<Equippable_AvatarViewmodel>();
            created.AnimatorController = donor.AnimatorController;
            _donorArmOffset = donor.ViewmodelAvatarOffset;
            _donorArmRotation = donor.ViewmodelAvatarRotationOffset;
            // The donor's values plus the whip's own arm offsets.
            created.ViewmodelAvatarOffset = _donorArmOffset + WhipItem.ArmOffset;
            created.ViewmodelAvatarRotationOffset = _donorArmRotation + WhipItem.ArmRotation;
            // A donor with no trigger gets an empty string rather than null.
            created.EquipTrigger = donor.EquipTrigger ?? string.Empty;
            created.EquipTime = donor.EquipTime;
            created.localPosition = donor.localPosition;
            created.localEulerAngles = donor.localEulerAngles;
            created.localScale = donor.localScale;
            created.AvatarEquippable = null;
            created.CanInteractWhenEquipped = true;
            created.CanPickUpWhenEquipped = true;

            var instance = UnityEngine.Object.Instantiate(model, _template.transform);
            instance.name = ModelName;
            Place(instance.transform);
            instance.SetActive(true);

            // Sounds are built before _eq is set, and their failures are caught inside, so a
            // silent whip still installs. CloneWithClip needs _template set, which it is by this
            // point.
            BuildSounds(donor);

            if (!PointDefinitionAtTemplate(created))
            {
                _failed = true;
                return;
            }

            // _eq is set last, so VerifyPointer only acts after a complete install.
            _eq = created;
            Core.Log?.Msg("[Whip] held model installed.");
        }
        catch (Exception ex)
        {
            _failed = true;
            Core.Failed("whip: install the held model", ex);
        }
    }

    /// <summary>
    /// Clone the donor's swing sound source three times under the template, each wearing
    /// one of the whip's clips: the swing (recorded if available, else synthetic), the
    /// crack and the thump.
    /// </summary>
    private static void BuildSounds(Equippable_AvatarViewmodel donor)
    {
        try
        {
            var melee = donor.TryCast<Equippable_MeleeWeapon>();
            if (melee == null || melee.WhooshSound == null)
            {
                Core.Log?.Warning("[Whip] the held-item donor has no swing sound source; the whip stays silent.");
                return;
            }

            var recorded = WhipSounds.Recorded();
            // _recorded picks the swing's pitch range and volume in PlaySwing, and the crack's
            // volume in PlayCrack.
            _recorded = recorded != null;
            var air = CloneWithClip(melee.WhooshSound.gameObject, AirName,
                recorded ?? WhipSounds.Air());
            var crack = CloneWithClip(melee.WhooshSound.gameObject, CrackName, WhipSounds.Crack());
            var thump = CloneWithClip(melee.WhooshSound.gameObject, ThumpName, WhipSounds.Thump());

            Core.Log?.Msg("[Whip] sounds ready: swing " + (air ? "yes" : "no") + ", crack " +
                (crack ? "yes" : "no") + ", thump " + (thump ? "yes" : "no") + " (" +
                WhipSounds.CrackSource + ").");
        }
        catch (Exception ex)
        {
            Core.Caught("whip: build the sounds", ex);
        }
    }

    /// <summary>Copy the donor's sound object under the template and give it the clip.</summary>
    private static bool CloneWithClip(GameObject source, string name, AudioClip? clip)
    {
        if (clip == null)
        {
            Core.Log?.Warning("[Whip] no '" + name + "' sound: the clip was not built.");
            return false;
        }

        var copy = UnityEngine.Object.Instantiate(source, _template!.transform);
        copy.name = name;
        var audio = copy.GetComponent<AudioSource>();
        if (audio == null)
        {
            Core.Log?.Warning("[Whip] no '" + name + "' sound: the donor's sound object has no AudioSource.");
            // A copy without an AudioSource is removed, so no object carries a sound name that
            // PlayHeld would find but cannot play.
            UnityEngine.Object.Destroy(copy);
            return false;
        }

        audio.clip = clip;
        return true;
    }

    internal const string AirName = "AWEWhipAir";
    internal const string CrackName = "AWEWhipCrack";
    internal const string ThumpName = "AWEWhipThump";

    /// <summary>
    /// The volume of the synthetic swing sound.
    /// </summary>
    private const float AirVolume = 0.5f;

    /// <summary>Swings played this session, for the log line.</summary>
    private static int _swings;

    /// <summary>
    /// True when the template's air sound wears the recorded clip rather than the
    /// synthetic one.
    /// </summary>
    private static bool _recorded;

    /// <summary>
    /// The recorded clip's volume multiplier.
    /// </summary>
    private const float RecordedVolume = 1f;

    /// <summary>
    /// Play the swing: the light release on the first-person arms and the camera, the swing
    /// sound, and the lash. Failures are logged, never propagated.
    /// </summary>
    internal static void PlaySwing()
    {
        try
        {
            var avatar = Singleton<ViewmodelAvatar>.Instance;
            if (avatar != null && avatar.Animator != null)
            {
                avatar.Animator.SetTrigger("Release_Light");
            }

            var camera = PlayerSingleton<PlayerCamera>.Instance;
            if (camera != null && camera.Animator != null)
            {
                camera.Animator.SetTrigger("Release_Light");
            }

            var air = _recorded
                ? PlayHeld(AirName, UnityEngine.Random.Range(0.95f, 1.05f), RecordedVolume)
                : PlayHeld(AirName, UnityEngine.Random.Range(0.9f, 1.1f), AirVolume);

            WhipLash.StartSwing();
            _swings++;
            Core.Log?.Msg("[Whip] swing " + _swings + ": arm animation, " +
                (_recorded ? "recorded crack " : "air ") + (air ? "played" : "missing") +
                ", lash thrown, snap in " + WhipLash.SnapDelay.ToString("F2") + " s.");
        }
        catch (Exception ex)
        {
            Core.Caught("whip: swing", ex);
        }
    }

    /// <summary>
    /// The crack's volume multiplier when the recorded swing clip is in use.
    /// </summary>
    internal static float LayeredCrackVolume = 0.45f;

    /// <summary>
    /// Hit stop: how long the arm and the employee freeze on impact, in seconds.
    /// `0` disables.
    /// </summary>
    internal static float HitStop = 0.07f;

    /// <summary>
    /// The view punch on impact: degrees added to the field of view, given back shortly
    /// after.
    /// </summary>
    internal static float FovPunch = 4f;

    private static Animator? _stopArm;
    private static Animator? _stopEmp;
    private static float _hitStopEnd = -1f;
    private static float _fovBackAt = -1f;
    private static float _stopArmSpeed = 1f;
    private static float _stopEmpSpeed = 1f;

    /// <summary>
    /// Play the crack off the held template's cloned source with a randomised pitch.
    /// Failures are logged, never propagated into the impact path.
    /// </summary>
    internal static string PlayCrack()
    {
        try
        {
            var played = _recorded
                ? PlayHeld(CrackName, UnityEngine.Random.Range(0.94f, 1.06f), LayeredCrackVolume)
                : PlayHeld(CrackName, UnityEngine.Random.Range(0.94f, 1.06f), 1f);
            // The returned text is for the caller's log line.
            return (_recorded ? "recorded, layered " : "") +
                (played ? "played" : "missing");
        }
        catch (Exception ex)
        {
            Core.Caught("whip: crack", ex);
            return "failed";
        }
    }

    /// <summary>
    /// The impact on an employee: camera shake, the thump, a heavy flinch, the hit stop
    /// and the view punch. Result logged.
    /// </summary>
    internal static void PlayImpact(Employee emp, Vector3 direction)
    {
        try
        {
            string who = emp != null ? Rel.Name(emp) : "?";
            var camera = PlayerSingleton<PlayerCamera>.Instance;
            camera?.StartCameraShake(0.18f, 0.18f, true);

            bool thump = PlayHeld(ThumpName,
                UnityEngine.Random.Range(0.9f, 1.1f), 0.8f);

            // The flinch, in the hit's own direction; a seated body is skipped.
            bool flinch = false;
            // A null avatar still goes on to StartHitStop, which then freezes only the arm.
            var avatar = (emp != null && emp.Avatar != null) ? emp.Avatar.Animation : null;

            if (avatar == null)
            {
                Core.Log?.Msg("[Whip] impact: " + who + " has no avatar animation, no flinch.");
            }
            else if (avatar.IsSeated)
            {
                Core.Log?.Msg("[Whip] impact: " + who + " is seated, no flinch.");
            }
            else
            {
                avatar.Flinch(direction, AvatarAnimation.EFlinchType.Heavy);
                flinch = true;
            }

            // The hit stop runs even when the flinch was skipped for a seated body.
            string hitStopText = StartHitStop(avatar);

            string fov;
            if (camera == null)
            {
                fov = "no camera";
            }
            else if (camera.fovOverriden)
            {
                // Another override owns the view right now.
                fov = "skipped, the view is already overridden";
            }
            else if (camera.Camera == null)
            {
                fov = "no camera component";
            }
            else
            {
                // For example, at 70 degrees the view goes to 74 over 0.04 s, and TickEffects
                // starts giving it back 0.06 s later over 0.18 s.
                camera.OverrideFOV(camera.Camera.fieldOfView + FovPunch, 0.04f);
                _fovBackAt = Time.time + 0.06f;
                fov = "+" + FovPunch.ToString("F0") + " deg";
            }

            Core.Log?.Msg("[Whip] impact on " + who + ": thump " +
                (thump ? "played" : "missing") + ", heavy flinch " +
                (flinch ? "played" : "skipped") + ", hit stop " + hitStopText + ", view " + fov +
                ", camera shake.");
        }
        catch (Exception ex)
        {
            Core.Caught("whip: impact", ex);
        }
    }

    /// <summary>
    /// Freeze the arm and the employee for <see cref="HitStop"/> seconds, and release both in
    /// <see cref="TickEffects"/>. Each body restores only what we zeroed.
    /// </summary>
    private static string StartHitStop(AvatarAnimation? empAvatar)
    {
        if (HitStop <= 0f)
        {
            return "off";
        }

        // A second hit during a freeze must release the first one before speeds are recorded
        // again; otherwise the saved speed would be the frozen 0.
        EndHitStop();

        var viewmodel = Singleton<ViewmodelAvatar>.Instance;
        _stopArm = viewmodel != null ? viewmodel.Animator : null;
        _stopEmp = empAvatar != null ? empAvatar._animator : null;

        if (_stopArm != null)
        {
            _stopArmSpeed = _stopArm.speed;
            _stopArm.speed = 0f;
        }

        if (_stopEmp != null)
        {
            _stopEmpSpeed = _stopEmp.speed;
            _stopEmp.speed = 0f;
        }

        WhipLash.Freeze(HitStop);
        _hitStopEnd = UnityEngine.Time.time + HitStop;
        return (HitStop * 1000f).ToString("F0") + " ms (arm " + (_stopArm != null ? "yes" : "no") +
            ", employee " + (_stopEmp != null ? "yes" : "no") + ")";
    }

    /// <summary>Release both freezes, each only if it is still ours at zero.</summary>
    private static void EndHitStop()
    {
        // A negative end time means no freeze is active, so a repeated call does nothing.
        if (_hitStopEnd < 0f)
        {
            return;
        }

        _hitStopEnd = -1f;

        // Restore only an animator still at 0; if something else changed its speed during the
        // freeze, that value is left alone.
        if (_stopArm != null && _stopArm.speed == 0f)
        {
            // A saved speed of 0 or less falls back to 1, so a freeze can never restore an
            // animator to standing still.
            _stopArm.speed = _stopArmSpeed > 0f ? _stopArmSpeed : 1f;
        }

        if (_stopEmp != null && _stopEmp.speed == 0f)
        {
            _stopEmp.speed = _stopEmpSpeed > 0f ? _stopEmpSpeed : 1f;
        }

        _stopArm = null;
        _stopEmp = null;
    }

    /// <summary>Per-frame: release the hit stop and recover the camera, whenever due.</summary>
    internal static void TickEffects()
    {
        try
        {
            if (_hitStopEnd >= 0f && Time.time >= _hitStopEnd)
            {
                EndHitStop();
            }

            if (_fovBackAt >= 0f && Time.time >= _fovBackAt)
            {
                _fovBackAt = -1f;
                var camera = PlayerSingleton<PlayerCamera>.Instance;
                if (camera == null)
                {
                    Core.Log?.Msg("[Whip] view punch: the camera is gone, nothing to give back.");
                }
                else
                {
                    camera.StopFOVOverride(0.18f);
                }
            }
        }
        catch (Exception ex)
        {
            // Both timers are cleared, so a step that throws is not retried every frame.
            _hitStopEnd = -1f;
            _fovBackAt = -1f;
            Core.Caught("whip: end the hit effects", ex);
        }
    }

    /// <summary>Play the named sound object held in the right hand.</summary>
    private static bool PlayHeld(string name, float pitch, float volume)
    {
        var avatar = Singleton<ViewmodelAvatar>.Instance;
        if (avatar == null || avatar.RightHandContainer == null)
        {
            Core.Log?.Msg("[Whip] sound '" + name + "': no viewmodel avatar.");
            return false;
        }

        // This searches the right hand, that is, the equipped copy of the template, not the
        // template in the bank. Inactive children are included, and the first object with the name
        // and an AudioSourceController wins.
        foreach (var child in avatar.RightHandContainer.GetComponentsInChildren<Transform>(true))
        {
            if (child == null || child.name != name)
            {
                continue;
            }

            var controller = child.GetComponent<AudioSourceController>();
            if (controller == null)
            {
                continue;
            }

            // The multipliers stay on the controller, so they are set on every play. For example,
            // the recorded swing gets a pitch of 0.95 to 1.05 at volume 1, and the synthetic swing
            // gets 0.9 to 1.1 at 0.5.
            controller.PitchMultiplier = pitch;
            controller.VolumeMultiplier = volume;
            controller.Play();
            return true;
        }

        Core.InfoOnce("whip sound " + name, "[Whip] no '" + name + "' in hand; the donor had no sound source.");
        return false;
    }

    /// <summary>Put the whip model at its held position, rotation and scale.</summary>
    internal static void Place(Transform t)
    {
        t.localPosition = WhipItem.HeldPosition;
        t.localRotation = Quaternion.Euler(WhipItem.HeldRotation);
        t.localScale = Vector3.one * WhipItem.HeldScale;
    }

    /// <summary>Point the whip definition at the template again if it was replaced.</summary>
    internal static void VerifyPointer()
    {
        if (_eq == null)
        {
            return;
        }

        try
        {
            var definition = Registry.GetItem(WhipItem.Id)?.TryCast<StorableItemDefinition>();
            if (definition == null)
            {
                return;
            }

            // This compares native object pointers, so a new managed wrapper around the same
            // definition still counts as already pointed.
            if (definition.Equippable != null && definition.Equippable.Pointer == _eq.Pointer)
            {
                return;
            }

            if (PointDefinitionAtTemplate(_eq))
            {
                Core.Log?.Msg("[Whip] the whip definition was replaced; pointed it at the held model again.");
            }
        }
        catch (Exception ex)
        {
            Core.Caught("whip: verify the held model pointer", ex);
        }
    }

    private static bool PointDefinitionAtTemplate(Equippable_AvatarViewmodel eq)
    {
        var item = Registry.GetItem(WhipItem.Id);
        if (item == null)
        {
            Core.Log?.Warning("[Whip] the whip is not in the registry yet.");
            return false;
        }

        var definition = item.TryCast<StorableItemDefinition>();
        if (definition == null)
        {
            Core.Log?.Warning("[Whip] the whip definition is not storable.");
            return false;
        }

        definition.Equippable = eq;
        // The whip goes in the right hand, which is where PlayHeld looks for its sounds.
        definition.EquipMode = ItemDefinition.EEquipMode.Right;
        return true;
    }

    /// <summary>The first vanilla held item with an avatar viewmodel to copy from.</summary>
    private static Equippable_AvatarViewmodel? FindDonor()
    {
        // The order is the order of preference. If the chosen donor is not a melee weapon,
        // BuildSounds finds no swing source and the whip stays silent.
        string[] donors = { "machete", "baseballbat", "fryingpan", "m1911", "revolver" };
        foreach (var id in donors)
        {
            try
            {
                var item = Registry.GetItem(id);
                if (item == null || item.Equippable == null)
                {
                    continue;
                }

                var viewmodel = item.Equippable.GetComponent<Equippable_AvatarViewmodel>();
                // The animator controller is copied onto the template, so a donor without one is
                // skipped.
                if (viewmodel == null || viewmodel.AnimatorController == null)
                {
                    continue;
                }

                Core.Log?.Msg("[Whip] copying the held-item setup from '" + id + "'.");
                return viewmodel;
            }
            catch (Exception ex)
            {
                Core.Caught("whip: donor " + id, ex);
            }
        }

        Core.Log?.Warning("[Whip] no vanilla held item to copy from; the whip has no model in hand.");
        return null;
    }
}
