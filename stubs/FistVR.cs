/*
 * Stand-in for the game: a hand's frame of input, hover, grab and release, the game manager, the
 * quickbelt slots and the items, in plain rules.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR {
    public enum ControlMode { Vive, Oculus, Index }
    public enum HandMode { Neutral, BeltHolster }
    public enum FVRInteractionControlType { Generic, Precise }

    public class ControlOptions {
        public enum GripButtonToHoldOverrideMode { None, Touchpad, Trigger }

        public GripButtonToHoldOverrideMode GripButtonToHoldOverride;
    }

    public class GameOptions {
        public ControlOptions ControlOptions = new ControlOptions();
    }

    public class FVRSceneSettings {
        public bool AreQuickbeltSlotsEnabled = true;
        public List<FVRInteractiveObject> LooseObjects = new List<FVRInteractiveObject>();
    }

    public class FVRPlayerBody {
        public List<FVRQuickBeltSlot> QBSlots_Internal = new List<FVRQuickBeltSlot>();
        public List<FVRQuickBeltSlot> QBSlots_Added = new List<FVRQuickBeltSlot>();
        public List<FVRQuickBeltSlot> QuickbeltSlots = new List<FVRQuickBeltSlot>();
    }

    public static class GM {
        public static GameOptions Options = new GameOptions();
        public static FVRSceneSettings CurrentSceneSettings = new FVRSceneSettings();
        public static FVRPlayerBody CurrentPlayerBody = new FVRPlayerBody();
    }

    public class FVRInteractiveObject : MonoBehaviour {
        public FVRInteractionControlType ControlType;
        public bool IsSimpleInteract, IsHeld;

        public bool IsInteractable() {
            return true;
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject {
        public bool m_isSpawnLock;
    }

    public class FVRFireArm : FVRPhysicalObject {
    }

    public class FVRFireArmMagazine : FVRPhysicalObject {
    }

    public class FVRPointable : MonoBehaviour {
    }

    public class FVRQuickBeltSlot : MonoBehaviour {
        public enum QuickbeltSlotShape { Sphere, Box }

        public QuickbeltSlotShape Shape;
        public bool IsSelectable = true;
        public FVRPhysicalObject CurObject;
        public GameObject HoverGeo;
        public Transform RectBounds;

        /// <summary>
        /// A sphere slot is HoverGeo's transform with local radius 0.5; a box slot is RectBounds
        /// with the local unit cube.
        /// </summary>
        public bool IsPointInsideMe(Vector3 point) {
            if (Shape == QuickbeltSlotShape.Box) {
                var local = RectBounds.InverseTransformPoint(point);
                return (new Bounds(Vector3.zero, Vector3.one).ClosestPoint(local) - local).sqrMagnitude == 0f;
            }
            return HoverGeo.transform.InverseTransformPoint(point).sqrMagnitude <= 0.25f;
        }
    }

    public struct HandInput {
        public bool TriggerDown, TriggerUp, TriggerPressed, GripDown, GripUp, GripPressed;
        public float TriggerFloat;
        public bool IsGrabDown, TouchpadPressed, BYButtonPressed;
    }

    /// <summary>
    /// A plain class in this stub, stepped only when Update is called; in the game FVRViveHand is a
    /// MonoBehaviour that Unity updates each frame.
    /// </summary>
    public class FVRViveHand {
        public enum HandState { Empty, GripInteracting }

        public const float FrameTime = 1f / 90f;
        public const float TriggerPressedAt = 0.7f;

        public bool IsThisTheRightHand, IsInStreamlinedMode;
        public ControlMode CMode = ControlMode.Index;
        public HandMode Mode = HandMode.BeltHolster;
        public HandInput Input;
        public FVRInteractiveObject CurrentInteractable, ClosestPossibleInteractable;
        public FVRPointable CurrentPointable;
        public FVRQuickBeltSlot CurrentHoveredQuickbeltSlot, CurrentHoveredQuickbeltSlotDirty;
        public Transform Display_InteractionSphere = new GameObject().transform;
        public Transform Display_InteractionSphere_Palm = new GameObject().transform;

        // The controller in the next frame; the palm is 5 cm below the finger.
        public Vector3 Finger;
        public float Trigger;
        public bool Grip, Touchpad, BY;
        private bool lastTrigger, lastGrip;

        // Private in the game; public here so that the start can open the menu and read the timer.
        public bool m_isWristMenuActive;
        public float m_timeGripButtonHasBeenHeld;
        private HandState m_state;
#pragma warning disable CS0169 // Never set here; the plugin reads them through Harmony.
        private bool m_hasOverrider, m_isObjectInTransit;
        private FVRPhysicalObject m_selectedObj;
#pragma warning restore CS0169

        /// <summary>
        /// One frame: input, hover, the grab display (which the plugin follows), then grab or release.
        /// </summary>
        public void Update() {
            Display_InteractionSphere.position = Finger;
            Display_InteractionSphere_Palm.position = Finger - new Vector3(0f, 0.05f, 0f);
            PollInput();

            var body = GM.CurrentPlayerBody;
            CurrentHoveredQuickbeltSlot = CurrentHoveredQuickbeltSlotDirty = body.QBSlots_Internal
                .Concat(body.QBSlots_Added).Concat(body.QuickbeltSlots)
                .FirstOrDefault(s => s.CurObject != null && s.IsPointInsideMe(Finger));
            ClosestPossibleInteractable = GM.CurrentSceneSettings.LooseObjects
                .Find(item => (item.transform.position - Finger).sqrMagnitude <= 0.05f * 0.05f);
            UpdateGrabityDisplay();

            var held = CurrentInteractable;
            var slot = CurrentHoveredQuickbeltSlot;
            if (held == null && Input.IsGrabDown) {
                held = (FVRInteractiveObject)slot?.CurObject ?? ClosestPossibleInteractable;
                if (held != null && held == slot?.CurObject) {
                    slot.CurObject = null;
                }
            } else if (held != null && (held.ControlType == FVRInteractionControlType.Precise && TriggerToHold() ? Input.TriggerUp : Input.GripUp)) {
                held.IsHeld = false;
                held = null;
            }
            if (held != null) {
                held.IsHeld = true;
            }
            CurrentInteractable = held;
            m_state = held == null ? HandState.Empty : HandState.GripInteracting;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PollInput() {
            var trigger = Trigger >= TriggerPressedAt;
            // Edges against the controller's last frame, not against Input, which the plugin mutes.
            Input.TriggerDown = trigger && !lastTrigger;
            Input.TriggerUp = !trigger && lastTrigger;
            Input.TriggerPressed = lastTrigger = trigger;
            Input.TriggerFloat = Trigger;
            Input.GripDown = Input.IsGrabDown = Grip && !lastGrip;
            Input.GripUp = !Grip && lastGrip;
            Input.GripPressed = lastGrip = Grip;
            Input.TouchpadPressed = Touchpad;
            Input.BYButtonPressed = BY;
            m_timeGripButtonHasBeenHeld = Input.GripDown ? 0f : m_timeGripButtonHasBeenHeld + (Grip ? FrameTime : 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateGrabityDisplay() {
        }

        private bool TriggerToHold() {
            var mode = GM.Options.ControlOptions.GripButtonToHoldOverride;
            return mode == ControlOptions.GripButtonToHoldOverrideMode.Trigger
                || mode == ControlOptions.GripButtonToHoldOverrideMode.None && (CMode == ControlMode.Index || CMode == ControlMode.Vive);
        }
    }
}
