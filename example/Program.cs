/*
 * The start: loads the plugin as the loader does, sets up the game's stand-in scene from a file and
 * runs one right-hand Update per frame line. The format is in the README.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FistVR;
using QuickDraw;
using UnityEngine;

// The plugin is added as a component of a new game object, as the loader adds it, before any line
// is read.
new GameObject().AddComponent<Plugin>();
// One right hand serves every frame line, so trigger and grip edges, the held item and the grip
// timer carry over between frame lines.
var hand = new FVRViveHand { IsThisTheRightHand = true };
var lines = File.ReadAllLines(args[0]);
// Counts only frame lines that get as far as printing, so a skipped line takes no number.
var frame = 0;
for (var number = 1; number <= lines.Length; number++) {
    // Text after the first # is dropped and the rest split on spaces, empty words removed: "frame
    // 0 0 0  grip # x" gives five words, and a comment-only line gives none.
    var words = lines[number - 1].Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Any exception on a line, such as an unknown keyword, a missing word or a bad number, skips
    // that line with its 1-based number, and reading goes on.
    try {
        if (words.Length > 0) {
            Read(words);
        }
    } catch (Exception) {
        Console.Error.WriteLine($"line {number} can't be read, skipped: {lines[number - 1]}");
    }
}

// Each line is read whole before it changes anything.
void Read(string[] words) {
    switch (words[0]) {
        case "controls":
            var options = Flags(words, 2, "Touchpad", "Trigger", "streamlined");
            // Remove reports whether streamlined was given and leaves only the hold words.
            var streamlined = options.Remove("streamlined");
            // No hold word gives None; SingleOrDefault throws when two are given, so "Touchpad
            // Trigger" skips the line.
            var hold = Enum.Parse<ControlOptions.GripButtonToHoldOverrideMode>(options.SingleOrDefault() ?? "None");
            // The mode name must match in case, unlike the slot shape below.
            hand.CMode = Enum.Parse<ControlMode>(words[1]);
            hand.IsInStreamlinedMode = streamlined;
            GM.Options.ControlOptions.GripButtonToHoldOverride = hold;
            break;
        case "quickbelt":
            // Only on and off are accepted; any other word skips the line.
            GM.CurrentSceneSettings.AreQuickbeltSlotsEnabled = words[1] == "on" || (words[1] == "off" ? false : throw new FormatException());
            break;
        case "slot":
            var shape = Enum.Parse<FVRQuickBeltSlot.QuickbeltSlotShape>(words[2], true);
            var center = Position(words, 3);
            // One number scales all three axes: with a sphere of local radius 0.5, size 0.1
            // reaches 5 cm, and a box of that size spans 10 cm.
            var size = Number(words[6]);
            FVRPhysicalObject item = null;
            // Without an eighth word the slot is empty. After "item" the next word is the name;
            // gun and magazine use their kind word as the name.
            if (words.Length > 7) {
                var named = words[7] == "item";
                item = named ? new FVRPhysicalObject() : words[7] == "gun" ? new FVRFireArm()
                    : words[7] == "magazine" ? new FVRFireArmMagazine() : throw new FormatException();
                item.name = words[named ? 8 : 7];
                var flags = Flags(words, named ? 9 : 8, "locked", "precise");
                item.m_isSpawnLock = flags.Contains("locked");
                item.ControlType = flags.Contains("precise") ? FVRInteractionControlType.Precise : FVRInteractionControlType.Generic;
            }
            var geo = new GameObject();
            geo.transform.position = center;
            geo.transform.localScale = new Vector3(size, size, size);
            // QuickbeltSlots is searched after the body's internal and added lists.
            GM.CurrentPlayerBody.QuickbeltSlots.Add(new FVRQuickBeltSlot {
                name = words[1], Shape = shape, HoverGeo = geo, RectBounds = geo.transform, CurObject = item
            });
            break;
        case "object":
            var position = Position(words, 2);
            var simple = Flags(words, 5, "simple").Contains("simple");
            var loose = new GameObject().AddComponent<FVRPhysicalObject>();
            loose.name = words[1];
            loose.transform.position = position;
            loose.IsSimpleInteract = simple;
            GM.CurrentSceneSettings.LooseObjects.Add(loose);
            break;
        case "frame":
            var finger = Position(words, 1);
            var held = Flags(words, 4, "trigger", "grip", "touchpad", "by", "wristmenu");
            var trigger = held.FirstOrDefault(button => button.StartsWith("trigger"));
            // No trigger word gives 0, a bare trigger 1 and trigger=0.5 gives 0.5; the hand counts
            // 0.7 and above as pressed.
            hand.Trigger = trigger == null ? 0f : trigger == "trigger" ? 1f : Number(trigger.Substring("trigger=".Length));
            hand.Finger = finger;
            hand.Grip = held.Contains("grip");
            hand.Touchpad = held.Contains("touchpad");
            hand.BY = held.Contains("by");
            hand.m_isWristMenuActive = held.Contains("wristmenu");
            // The printed state is Input after Update, not the raw buttons set above.
            hand.Update();
            var i = hand.Input;
            Console.WriteLine($"{++frame} held {hand.CurrentInteractable?.name ?? "-"} hover {hand.CurrentHoveredQuickbeltSlot?.name ?? "-"} TriggerPressed {i.TriggerPressed} "
                + $"TriggerFloat {i.TriggerFloat:0.00} TriggerUp {i.TriggerUp} IsGrabDown {i.IsGrabDown} grip {hand.m_timeGripButtonHasBeenHeld:0.000}");
            break;
        default:
            throw new FormatException();
    }
}

// The words from the given one on, each of them known; "trigger=F" counts as trigger.
List<string> Flags(string[] words, int from, params string[] known) {
    // Only the part before = is checked, which lets trigger=F through. An empty tail gives an
    // empty list.
    var flags = words.Skip(from).ToList();
    return flags.All(flag => known.Contains(flag.Split('=')[0])) ? flags : throw new FormatException();
}

Vector3 Position(string[] words, int from) {
    // Too few words throws, which skips the line.
    return new Vector3(Number(words[from]), Number(words[from + 1]), Number(words[from + 2]));
}

float Number(string text) {
    // Invariant culture reads 0.05 with a dot whatever the machine's locale.
    return float.Parse(text, CultureInfo.InvariantCulture);
}
