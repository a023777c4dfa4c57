/*
 * Harmony postfixes on FVRViveHand turn holding the configured button near an occupied quickbelt
 * slot into a grab of that slot's item. BeforeGrab runs after each grab-display update: it checks
 * that the hand is empty and idle, and arms on the button's down edge. It then picks the hovered
 * slot or the nearest one found by FindSlot and Scan, filters it through CanDraw, and sets
 * IsGrabDown. A static Gesture per hand carries arming and trigger-muting state between frames.
 * After a trigger draw, AfterPoll keeps clearing trigger input on later polls until the trigger
 * rests, so the press that drew does not also reach the item.
 */
using BepInEx;
using BepInEx.Configuration;
using FistVR;
using HarmonyLib;
using UnityEngine;

namespace QuickDraw {
    [BepInPlugin(Id, "QuickDraw", "0.2.2")]
    [BepInProcess("h3vr.exe")]
    [HarmonyPatch(typeof(FVRViveHand))]
    public class Plugin : BaseUnityPlugin {
        public const string Id = "quaternion.quickdraw";
        public enum DrawButton { Trigger, Grip, Disabled }
        public enum ItemFilter { AnyItem, SpawnLocked, GunsAndMagazines, GunsOnly }

        public static string Name {
            get { return "QuickDraw"; }
        }

        public static string Version {
            get { return "0.2.2"; }
        }

        private static ConfigEntry<DrawButton> button;
        private static ConfigEntry<ItemFilter> filter;
        /// <summary>
        /// Centimetres, limited to 0–5. FindSlot converts it to metres.
        /// </summary>
        private static ConfigEntry<int> extraReach;

        private void Awake() {
            button = Config.Bind("Quickbelt", "Draw button", DrawButton.Trigger,
                "Hold to draw from a slot.");
            filter = Config.Bind("Quickbelt", "Items", ItemFilter.AnyItem,
                "What you can draw automatically.");
            extraReach = Config.Bind("Quickbelt", "Extra reach (cm)", 1,
                new ConfigDescription("Pickup range beyond the slot edge.",
                    new AcceptableValueRange<int>(0, 5)));

            var harmony = new Harmony(Id);
            try {
                // If any patch throws, UnpatchSelf removes the ones already applied, so no partial
                // set of patches stays active. The error is then logged.
                harmony.PatchAll(typeof(Plugin));
            } catch (System.Exception e) {
                harmony.UnpatchSelf();
                Logger.LogError(e);
            }
        }

        /// <summary>
        /// State for one hand. Hand records which FVRViveHand instance the state belongs to, and
        /// BeforeGrab calls Reset when that instance changes.
        /// </summary>
        private sealed class Gesture {
            /// <summary>
            /// Trigger float threshold: muting continues while the trigger reads above this.
            /// </summary>
            public const float Rest = 0.05f;

            public FVRViveHand Hand;
            /// <summary>
            /// Set on the button's down edge to the button that started the press, or null if that
            /// press began on something else. Comparing it with the current button also stops a
            /// draw if the setting changes mid-press.
            /// </summary>
            public DrawButton? Armed;
            public bool MutingTrigger;
            /// <summary>
            /// True after a grip draw under trigger-to-hold controls. BeforeGrab then routes the
            /// grip release through HandleGripRelease.
            /// </summary>
            public bool ViveGrip;

            public void Reset(FVRViveHand hand) {
                Hand = hand;
                Armed = null;
                MutingTrigger = ViveGrip = false;
            }

            /// <summary>
            /// Clears the trigger's down, pressed and float values. TriggerUp survives only when a
            /// Precise-control item is held under trigger-to-hold controls; in every other case it
            /// is cleared as well.
            /// </summary>
            public void MuteTrigger(ref HandInput input) {
                input.TriggerDown = input.TriggerPressed = false;
                input.TriggerFloat = 0f;

                if (Hand.CurrentInteractable == null || Hand.CurrentInteractable.ControlType != FVRInteractionControlType.Precise || !UsesTriggerToHold()) {
                    input.TriggerUp = false;
                }
            }

            /// <summary>
            /// ViveGrip stays set only while the grip is pressed and something is held. For a
            /// Precise item, TriggerUp copies GripUp, so letting go of the grip gives the release
            /// edge that trigger-to-hold expects. Otherwise the grip-held timer is reset to 0.
            /// </summary>
            public void HandleGripRelease(ref HandInput input, ref float gripTime) {
                var held = Hand.CurrentInteractable;
                ViveGrip = input.GripPressed && held != null;
                if (held == null || !UsesTriggerToHold()) {
                    return;
                }

                if (held.ControlType == FVRInteractionControlType.Precise) {
                    input.TriggerUp = input.GripUp;
                } else {
                    gripTime = 0f;
                }
            }

            public bool UsesTriggerToHold() {
                // An explicit override decides. Without one, only the Index and Vive control modes
                // count as trigger-to-hold.
                switch (GM.Options.ControlOptions.GripButtonToHoldOverride) {
                    case ControlOptions.GripButtonToHoldOverrideMode.Touchpad:
                        return false;
                    case ControlOptions.GripButtonToHoldOverrideMode.Trigger:
                        return true;
                    default:
                        return Hand.CMode == ControlMode.Index || Hand.CMode == ControlMode.Vive;
                }
            }
        }

        /// <summary>
        /// Chosen by IsThisTheRightHand and shared by both patches.
        /// </summary>
        private static readonly Gesture left = new Gesture();
        private static readonly Gesture right = new Gesture();

        [HarmonyPostfix, HarmonyPatch("PollInput"), HarmonyPriority(Priority.First)]
        private static void AfterPoll(FVRViveHand __instance) {
            var gesture = __instance.IsThisTheRightHand ? right : left;
            // Continues muting only for the hand instance that drew.
            if (!gesture.MutingTrigger || gesture.Hand != __instance) {
                return;
            }
            ref var input = ref __instance.Input;
            // Recomputed before clearing, so muting ends on the first poll where the trigger is
            // neither pressed nor above 0.05.
            gesture.MutingTrigger = input.TriggerPressed || input.TriggerFloat > Gesture.Rest;
            // A fresh trigger press with no grip press must not start a grab while the trigger is
            // muted.
            if (input.TriggerDown && !input.GripDown) {
                input.IsGrabDown = false;
            }
            gesture.MuteTrigger(ref input);
        }

        /// <summary>
        /// Private hand fields arrive through Harmony's triple-underscore injection. Setting
        /// IsGrabDown here is how a draw is requested.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch("UpdateGrabityDisplay"), HarmonyPriority(Priority.Last)]
        private static void BeforeGrab(
            FVRViveHand __instance,
            FVRViveHand.HandState ___m_state,
            bool ___m_isWristMenuActive,
            bool ___m_hasOverrider,
            FVRPhysicalObject ___m_selectedObj,
            bool ___m_isObjectInTransit,
            ref float ___m_timeGripButtonHasBeenHeld
        ) {
            var hand = __instance;
            var gesture = hand.IsThisTheRightHand ? right : left;
            if (gesture.Hand != hand) {
                gesture.Reset(hand);
            }
            ref var input = ref hand.Input;
            // Runs before the muting early return, so grip release is still mapped while the
            // trigger is muted.
            if (gesture.ViveGrip) {
                gesture.HandleGripRelease(ref input, ref ___m_timeGripButtonHasBeenHeld);
            }

            if (gesture.MutingTrigger) {
                gesture.MuteTrigger(ref input);
                return;
            }

            var draw = button.Value;
            var usingTrigger = draw == DrawButton.Trigger;
            var isPressed = usingTrigger ? input.TriggerPressed : input.GripPressed;
            // B/Y in streamlined mode, touchpad otherwise. Holding it blocks drawing.
            var otherButton = hand.IsInStreamlinedMode ? input.BYButtonPressed : input.TouchpadPressed;

            // Every condition must hold; if any fails, the gesture disarms.
            if (isPressed
                && draw != DrawButton.Disabled
                && ___m_state == FVRViveHand.HandState.Empty
                && hand.CurrentInteractable == null
                && hand.Mode == HandMode.BeltHolster
                && !___m_isWristMenuActive
                && !___m_hasOverrider
                && ___m_selectedObj == null
                && !___m_isObjectInTransit
                && !otherButton
                && GM.CurrentSceneSettings.AreQuickbeltSlotsEnabled
            ) {
                var hover = hand.CurrentHoveredQuickbeltSlot;
                // Arming happens only on the down edge, so a press can begin away from the belt
                // and sweep into a slot. A trigger press that starts while pointing at an item, or
                // one that grabs or simple-interacts a nearby world object, never arms, and that
                // whole press draws nothing.
                var isDown = usingTrigger ? input.TriggerDown : input.GripDown;
                if (isDown) {
                    var onItem = usingTrigger && hand.CurrentPointable != null;
                    var onWorld = hover == null && hand.ClosestPossibleInteractable != null
                        && (input.IsGrabDown
                            || (usingTrigger && hand.ClosestPossibleInteractable.IsSimpleInteract));
                    gesture.Armed = onItem || onWorld ? null : draw;
                }

                if (gesture.Armed == draw) {
                    FVRQuickBeltSlot target;
                    // The game is already grabbing an occupied hovered slot. Proceed only if it is
                    // the same slot as the dirty hover and passes the filter; otherwise return and
                    // leave the input as it is.
                    if (input.IsGrabDown && hover != null && hover.CurObject != null) {
                        if (!(hover == hand.CurrentHoveredQuickbeltSlotDirty && CanDraw(hover))) {
                            return;
                        }
                        target = hover;
                    } else {
                        target = FindSlot(hand);
                        if (target == null) {
                            return;
                        }
                        // Both hover fields are set so the forced grab targets this slot.
                        hand.CurrentHoveredQuickbeltSlot = target;
                        hand.CurrentHoveredQuickbeltSlotDirty = target;
                    }

                    // Disarming makes one press draw at most one item.
                    gesture.Armed = null;
                    gesture.ViveGrip = !usingTrigger && gesture.UsesTriggerToHold();
                    input.IsGrabDown = true;

                    // A trigger draw always mutes. A grip draw mutes only if the trigger is also
                    // touched.
                    gesture.MutingTrigger = usingTrigger || input.TriggerPressed || input.TriggerFloat > Gesture.Rest;
                    if (gesture.MutingTrigger) {
                        gesture.MuteTrigger(ref input);
                    }
                }
            } else {
                gesture.Armed = null;
            }
        }

        /// <summary>
        /// Returns null when there is no player body. bestSq starts at reach squared, so only slots
        /// within reach qualify; for example, 1 cm gives 0.01 m and 0.0001. The three lists are
        /// scanned in order, and earlier slots win ties.
        /// </summary>
        private static FVRQuickBeltSlot FindSlot(FVRViveHand hand) {
            var body = GM.CurrentPlayerBody;
            if (body == null) {
                return null;
            }
            var finger = hand.Display_InteractionSphere.transform.position;
            var palm = hand.Display_InteractionSphere_Palm.transform.position;
            var slack = extraReach.Value * 0.01f;
            var bestSq = slack * slack;

            FVRQuickBeltSlot best = null;
            Scan(body.QBSlots_Internal, finger, palm, ref best, ref bestSq);
            Scan(body.QBSlots_Added, finger, palm, ref best, ref bestSq);
            Scan(body.QuickbeltSlots, finger, palm, ref best, ref bestSq);
            return best;
        }

        private static void Scan(System.Collections.Generic.List<FVRQuickBeltSlot> slots, Vector3 finger, Vector3 palm, ref FVRQuickBeltSlot best, ref float bestSq) {
            // A contact from an earlier list ends the search.
            if (best != null && bestSq == 0f) {
                return;
            }
            foreach (var slot in slots) {
                if (slot == null || !slot.IsSelectable || slot.CurObject == null || slot.HoverGeo == null) {
                    continue;
                }
                // The finger or palm lies inside the slot: that is a contact and it wins at once,
                // unless the item fails CanDraw.
                if (slot.IsPointInsideMe(finger) || slot.IsPointInsideMe(palm)) {
                    if (!CanDraw(slot)) {
                        continue;
                    }
                    best = slot;
                    bestSq = 0f;
                    return;
                }
                // Reached only with zero extra reach, where only containment counts.
                if (bestSq == 0f) {
                    continue;
                }

                var box = slot.Shape == FVRQuickBeltSlot.QuickbeltSlotShape.Box;
                var volume = box ? slot.RectBounds : slot.HoverGeo.transform;
                if (volume == null) {
                    continue;
                }
                var gap = Mathf.Min(GapSquared(volume, box, finger), GapSquared(volume, box, palm));
                // An equal gap is accepted only while nothing is chosen yet, so a slot exactly at
                // the reach edge qualifies. CanDraw runs after the cheaper distance tests.
                if (gap > bestSq || (gap == bestSq && best != null) || !CanDraw(slot)) {
                    continue;
                }
                best = slot;
                bestSq = gap;
            }
        }

        /// <summary>
        /// Measures in the volume's local space against a unit cube or a radius-0.5 sphere, then
        /// converts back to world space so scale is respected. Example: a sphere uniformly scaled
        /// to 0.2 with the point at local (1,0,0) gives nearest (0.5,0,0), a 0.1 m gap and 0.01
        /// returned. Points inside return 0.
        /// </summary>
        private static float GapSquared(Transform volume, bool box, Vector3 point) {
            var local = volume.InverseTransformPoint(point);
            var nearest = box
                ? new Bounds(Vector3.zero, Vector3.one).ClosestPoint(local)
                : Vector3.ClampMagnitude(local, 0.5f);
            return (point - volume.TransformPoint(nearest)).sqrMagnitude;
        }

        /// <summary>
        /// The basic checks come first, then the configured filter. Any unlisted filter value
        /// refuses the draw.
        /// </summary>
        private static bool CanDraw(FVRQuickBeltSlot slot) {
            var item = slot.CurObject;
            if (!slot.IsSelectable || item == null || item.IsHeld || !item.IsInteractable()) {
                return false;
            }
            switch (filter.Value) {
                case ItemFilter.AnyItem:
                    return true;
                case ItemFilter.SpawnLocked:
                    return item.m_isSpawnLock;
                case ItemFilter.GunsAndMagazines:
                    return item is FVRFireArm || item is FVRFireArmMagazine;
                case ItemFilter.GunsOnly:
                    return item is FVRFireArm;
                default:
                    return false;
            }
        }
    }
}
