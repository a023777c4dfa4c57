/*
 * Checks the plugin's drawing from quickbelt slots by driving the hand in the game's scene. Each
 * DrawTests instance starts a new scene through Load, which removes earlier patches, replaces GM's
 * options, scene and body, and adds a new plugin. A test that builds a second instance therefore
 * moves every later Slot call into the new scene. Set writes a plugin setting through its Config,
 * Slot places a slot on the body, and Frame runs one hand Update and returns what the hand holds.
 */
using System.Collections.Generic;
using System.IO;
using FistVR;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static FistVR.ControlOptions;
using static QuickDraw.Plugin;

// Harmony's patches and the plugin's per-hand state are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickDraw.Tests {
    public class DrawTests {
        /// <summary>
        /// Frame drives this hand only; a hand made without the right-hand flag, as in the trigger
        /// test, stands for the other hand.
        /// </summary>
        private readonly FVRViveHand hand = new FVRViveHand { IsThisTheRightHand = true };
        private readonly FVRPhysicalObject item = new FVRPhysicalObject();
        /// <summary>
        /// Not readonly because the settings-file test loads a second plugin after writing its
        /// file.
        /// </summary>
        private Plugin plugin = Load();

        // A new scene, with the plugin added as the loader adds it.
        private static Plugin Load() {
            // Removes patches left under the plugin's Id by an earlier instance, so each load
            // patches once; the loading test checks that there is exactly one postfix per method.
            new Harmony(Id).UnpatchAll(Id);
            GM.Options = new GameOptions();
            GM.CurrentSceneSettings = new FVRSceneSettings();
            GM.CurrentPlayerBody = new FVRPlayerBody();
            return new GameObject().AddComponent<Plugin>();
        }

        /// <summary>
        /// Bind returns the entry the plugin already bound for this key, or a new one with this
        /// default; setting Value then overrides what the file or the plugin's default gave,
        /// clamped by any range the plugin set.
        /// </summary>
        private void Set<T>(string key, T value) {
            plugin.Config.Bind("Quickbelt", key, value, "").Value = value;
        }

        /// <summary>
        /// size is the slot object's scale: a sphere of local radius 0.5 reaches size/2, so the
        /// default 0.1 gives a 5 cm radius, and a box spans size per side. Slots go to
        /// QuickbeltSlots unless another body list is given.
        /// </summary>
        private static FVRQuickBeltSlot Slot(float x, FVRPhysicalObject item, float size = 0.1f, bool box = false, float y = 0f, List<FVRQuickBeltSlot> list = null) {
            var geo = new GameObject();
            geo.transform.position = new Vector3(x, y, 0f);
            geo.transform.localScale = new Vector3(size, size, size);
            var slot = new FVRQuickBeltSlot { HoverGeo = geo, RectBounds = geo.transform, CurObject = item };
            slot.Shape = box ? FVRQuickBeltSlot.QuickbeltSlotShape.Box : FVRQuickBeltSlot.QuickbeltSlotShape.Sphere;
            (list ?? GM.CurrentPlayerBody.QuickbeltSlots).Add(slot);
            return slot;
        }

        /// <summary>
        /// Only the finger, trigger and grip are set; touchpad, B/Y and wrist menu keep whatever
        /// the test set.
        /// </summary>
        private FVRInteractiveObject Frame(float x, float trigger = 0f, bool grip = false, float y = 0f) {
            hand.Finger = new Vector3(x, y, 0f);
            hand.Trigger = trigger;
            hand.Grip = grip;
            hand.Update();
            return hand.CurrentInteractable;
        }

        [Fact]
        public void LoadingPatchesBothMethodsAndReadsTheSettingsFile() {
            // The file sets Draw button to Grip under [Quickbelt], and its # line is skipped. The
            // plugin's constructor reads the file, so it can be deleted right after Load.
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/quaternion.quickdraw.cfg", "[Quickbelt]\n# Trigger\nDraw button = Grip\n");
            plugin = Load();
            File.Delete("BepInEx/config/quaternion.quickdraw.cfg");
            foreach (var method in new[] { "PollInput", "UpdateGrabityDisplay" }) {
                var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(FVRViveHand), method));
                Assert.Equal(Id, Assert.Single(patches.Postfixes).owner);
            }
            // At x 0.055 the finger is outside the 5 cm sphere, so the hand alone would not grab;
            // a grip with no trigger still draws, which shows the file's setting took effect.
            Slot(0f, item);
            Assert.Same(item, Frame(0.055f, grip: true));
        }

        [Fact]
        public void TriggerDrawsFromTheSlotAtThePalmOrTheHoveredOneTheGameGrabs() {
            // With no extra reach, only a slot the finger or palm is inside counts.
            Set("Extra reach (cm)", 0);
            // The 2 cm slot sits at the origin. The finger at y 0.05 is outside it, but the palm,
            // 5 cm lower, is at its centre, so the trigger draws from it.
            var underPalm = Slot(0f, new FVRPhysicalObject(), size: 0.04f, list: GM.CurrentPlayerBody.QBSlots_Internal);
            Assert.Same(underPalm.CurObject, Frame(0f, 1f, y: 0.05f));

            // In a new scene the finger is also inside a slot holding item, and the grip is
            // pressed. The hand's own grab takes that hovered slot, the palm slot keeps its
            // object, and the trigger reads as not pressed.
            var game = new DrawTests();
            underPalm = Slot(0f, new FVRPhysicalObject(), size: 0.04f, list: GM.CurrentPlayerBody.QBSlots_Internal);
            Slot(0f, item, size: 0.04f, y: 0.05f);
            Assert.Same(item, game.Frame(0f, 1f, true, 0.05f));
            Assert.NotNull(underPalm.CurObject);
            Assert.False(game.hand.Input.TriggerPressed);
        }

        [Theory]
        [InlineData(GripButtonToHoldOverrideMode.None, true)]
        [InlineData(GripButtonToHoldOverrideMode.Touchpad, false)]
        public void GripDrawMapsTheGripReleaseUnderTriggerToHold(GripButtonToHoldOverrideMode mode, bool mapped) {
            Set("Draw button", DrawButton.Grip);
            GM.Options.ControlOptions.GripButtonToHoldOverride = mode;
            var slot = Slot(0f, new FVRPhysicalObject { ControlType = FVRInteractionControlType.Precise });
            // Under None the default Index hand holds precise items by trigger and releases them
            // on TriggerUp. The grip release shows as TriggerUp only in that case; under Touchpad
            // the plain GripUp releases.
            Assert.NotNull(Frame(0.055f, grip: true));
            Assert.Null(Frame(0.055f));
            Assert.Equal(mapped, hand.Input.TriggerUp);

            slot.CurObject = item;
            // The next frame would raise the grip timer to one FrameTime. Under None it stays 0,
            // so the grip that drew is not counted as held; under Touchpad it counts.
            Frame(0.055f, grip: true);
            Assert.Same(item, Frame(0.055f, grip: true));
            Assert.Equal(mapped ? 0f : FVRViveHand.FrameTime, hand.m_timeGripButtonHasBeenHeld);
        }

        [Theory]
        [InlineData(ItemFilter.AnyItem, "item locked gun magazine")]
        [InlineData(ItemFilter.SpawnLocked, "locked")]
        [InlineData(ItemFilter.GunsAndMagazines, "gun magazine")]
        [InlineData(ItemFilter.GunsOnly, "gun")]
        public void FilterDrawsWhatItAllows(ItemFilter filter, string allowed) {
            // Each kind gets its own scene, so an item drawn for one kind cannot affect the next;
            // locked is a plain object with m_isSpawnLock set.
            foreach (var kind in new[] { "item", "locked", "gun", "magazine" }) {
                var scene = new DrawTests();
                scene.Set("Items", filter);
                var drawn = kind == "gun" ? new FVRFireArm() : kind == "magazine" ? new FVRFireArmMagazine()
                    : new FVRPhysicalObject { m_isSpawnLock = kind == "locked" };
                Slot(0f, drawn);
                // The item must be drawn exactly when the filter's list names its kind;
                // SpawnLocked, for example, draws only the locked object.
                Assert.Equal(allowed.Contains(kind), scene.Frame(0f, 1f) == drawn);
            }
        }

        [Theory]
        [InlineData(0, false, 0.055f, 0f, false)]
        [InlineData(1, false, 0.0595f, 0f, true)]
        [InlineData(1, false, 0.0605f, 0f, false)]
        [InlineData(1, true, 0.055f, 0.105f, true)]
        [InlineData(1, true, 0.0605f, 0f, false)]
        public void ExtraReachMeasuresFromTheScaledSlotEdge(int reach, bool box, float x, float y, bool drawn) {
            // The default slot has a 5 cm radius or half-width, so 1 cm of reach draws up to 6 cm
            // from its centre: 0.0595 is in and 0.0605 is out. In the box case at y 0.105 the
            // finger is far off, but the palm is 0.5 cm past both edges, about 0.71 cm away, and
            // draws.
            Set("Extra reach (cm)", reach);
            Slot(0f, item, box: box);
            Assert.Equal(drawn, Frame(x, 1f, y: y) == item);
        }

        [Fact]
        public void NearestSlotWinsThenTheEarlierListThenAContact() {
            Slot(0f, new FVRPhysicalObject());
            // The finger is 0.9 cm past the first slot's edge and 0.7 cm short of the second's, so
            // the second wins though it is later in the list.
            Slot(0.116f, item);
            Assert.Same(item, Frame(0.059f, 1f));

            var tie = new DrawTests();
            // Both slots are 1 cm from the finger's centre position, within 2 cm of reach. The one
            // in QBSlots_Added wins because that list is searched before QuickbeltSlots.
            tie.Set("Extra reach (cm)", 2);
            Slot(-0.06f, new FVRPhysicalObject());
            Slot(0.06f, tie.item, list: GM.CurrentPlayerBody.QBSlots_Added);
            Assert.Same(tie.item, tie.Frame(0f, 1f));

            // The finger is at the centre of the first slot and the palm at the centre of the
            // second, both at distance zero. The finger's slot, listed first, is drawn whether the
            // palm's slot is in the same list or on the belt.
            foreach (var palmOnBelt in new[] { false, true }) {
                var contact = new DrawTests();
                var body = GM.CurrentPlayerBody;
                Slot(0f, contact.item, size: 0.04f, y: 0.05f, list: body.QBSlots_Internal);
                Slot(0f, new FVRPhysicalObject(), size: 0.04f, list: palmOnBelt ? body.QuickbeltSlots : body.QBSlots_Internal);
                Assert.Same(contact.item, contact.Frame(0f, 1f, y: 0.05f));
            }
        }

        [Fact]
        public void TriggerReadsAsRestAfterADrawUntilLetGoOnThatHandAlone() {
            var left = new FVRViveHand { Trigger = 0.3f };
            Slot(0f, item);
            // The draw at 1 mutes the trigger. The 0.3 frame still reads as rest, and so does the
            // 0.04 frame that lets go, which gives no TriggerUp.
            foreach (var trigger in new[] { 1f, 0.3f, 0.04f }) {
                Frame(0f, trigger);
                left.Update();
                Assert.Equal((false, 0f, false), (hand.Input.TriggerPressed, hand.Input.TriggerFloat, hand.Input.TriggerUp));
            }
            // After the let-go a new 0.3 reads through; the left hand, updated on the same frames,
            // was never muted.
            Frame(0f, 0.3f);
            Assert.Equal(0.3f, hand.Input.TriggerFloat);
            Assert.Equal(0.3f, left.Input.TriggerFloat);
        }

        [Fact]
        public void PreciseItemKeepsTriggerUpAndANewPressWhileMutedDrawsNothing() {
            Slot(0f, new FVRPhysicalObject { ControlType = FVRInteractionControlType.Precise });
            var other = Slot(0.3f, item);
            Frame(0f, 1f);
            // Dropping to 0.3 is passed on as TriggerUp, so the precise item, held by trigger
            // under the default options, is released.
            Assert.Null(Frame(0f, 0.3f));
            Assert.True(hand.Input.TriggerUp);
            // A new press at the other slot is still muted and draws nothing.
            Frame(0.3f, 1f);
            Assert.Same(item, other.CurObject);
        }

        [Theory]
        [InlineData("disabled")]
        [InlineData("touchpad")]
        [InlineData("streamlined B/Y")]
        [InlineData("wrist menu")]
        [InlineData("quickbelt off")]
        [InlineData("hand full")]
        public void NothingIsDrawnWith(string blocked) {
            Set("Draw button", blocked == "disabled" ? DrawButton.Disabled : DrawButton.Trigger);
            // Each case sets one block: the disabled draw button, the touchpad, B/Y in streamlined
            // mode, the wrist menu, quickbelt slots off, or an item already in hand.
            hand.Touchpad = blocked == "touchpad";
            hand.IsInStreamlinedMode = hand.BY = blocked == "streamlined B/Y";
            hand.m_isWristMenuActive = blocked == "wrist menu";
            GM.CurrentSceneSettings.AreQuickbeltSlotsEnabled = blocked != "quickbelt off";
            hand.CurrentInteractable = blocked == "hand full" ? new FVRPhysicalObject() : null;
            Slot(0f, item);
            // Disabled reads the grip. A draw would mute the trigger, even one the full hand can't take.
            Frame(0.055f, 1f, blocked == "disabled");
            // The trigger still reading as pressed shows that no draw took place.
            Assert.True(hand.Input.TriggerPressed);
        }

        [Theory]
        [InlineData("loose object", false)]
        [InlineData("simple-interact object", false)]
        [InlineData("pointing", false)]
        [InlineData("nothing", true)]
        public void APressSweptIntoASlotDrawsOnlyIfItBeganOnNothing(string begun, bool drawn) {
            var grip = begun == "loose object";
            Set("Draw button", grip ? DrawButton.Grip : DrawButton.Trigger);
            var loose = new GameObject().AddComponent<FVRPhysicalObject>();
            loose.transform.position = new Vector3(0.3f, 0f, 0f);
            loose.IsSimpleInteract = begun == "simple-interact object";
            if (begun.EndsWith("object")) {
                GM.CurrentSceneSettings.LooseObjects.Add(loose);
            }
            hand.CurrentPointable = begun == "pointing" ? new FVRPointable() : null;
            Slot(0f, item);
            // The press starts 30 cm from the slot, over the loose object when it is in the scene
            // or while pointing. The next frame carries the held press into the slot.
            Frame(0.3f, grip ? 0f : 1f, grip);
            Assert.Equal(drawn, Frame(0f, grip ? 0f : 1f, grip) == item);
        }

        [Fact]
        public void OnePressDrawsOneItem() {
            Set("Draw button", DrawButton.Grip);
            Slot(0f, new FVRPhysicalObject());
            var second = Slot(0.3f, item);
            // The grip that drew at the first slot is held into the second, which must keep its
            // item.
            Frame(0f, grip: true);
            Frame(0.3f, grip: true);
            Assert.Same(item, second.CurObject);
        }
    }
}
