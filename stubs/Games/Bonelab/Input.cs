// Stand-in for the game's VR input: the headset and the two controllers, driven by runner commands (a VR rig
// has no keyboard). Each command runs one frame unless it says otherwise. Positions are metres from the pelvis:
// x right, y up, z forward.
//   hand left|right X Y Z        move a hand (hands together twice = the wrist tap)
//   head YAW [PITCH]             turn the head (degrees)
//   touch left|right "<text>" [+|-]   push that hand's fingertip through the menu button showing <text>
//                                (with + or -: the stepper button on the row labelled <text>); 30 frames
//   point left|right "<text>"    rest the fingertip 10 cm in front of that button (dwell: keep it there 0.5 s)
//   stick left|right X Y         thumbstick (-1..1)
//   grip left|right V            grip force (0..1); trigger left|right V  trigger (0..1)
//   hold/release JoystickButton1 the right controller's B button (JoystickButton3: the left Y)
//   damage N                     the player takes a hit of N health; jump: the rig jumps with its jump power
using System;
using System.Globalization;
using System.Linq;
using Il2CppSLZ.Marrow;
using StandIn;
using UnityEngine;
using UnityEngine.UI;

namespace Bonelab
{
    public static partial class Program
    {
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static string[] Words(string rest)
        {
            // Splits on spaces, keeping a "quoted text" together (without its quotes).
            var parts = new System.Collections.Generic.List<string>();
            int i = 0;
            while (i < rest.Length)
            {
                if (rest[i] == ' ') { i++; continue; }
                if (rest[i] == '"')
                {
                    int end = rest.IndexOf('"', i + 1);
                    if (end < 0) end = rest.Length;
                    parts.Add(rest.Substring(i + 1, end - i - 1));
                    i = end + 1;
                    continue;
                }
                int sp = rest.IndexOf(' ', i);
                if (sp < 0) sp = rest.Length;
                parts.Add(rest.Substring(i, sp - i));
                i = sp;
            }
            return parts.ToArray();
        }

        private static bool Left(string side) => side.StartsWith("l", StringComparison.OrdinalIgnoreCase);
        private static Hand HandOf(string side) => Left(side) ? Rig.physicsRig.leftHand : Rig.physicsRig.rightHand;
        private static BaseController ControllerOf(string side) => Left(side) ? Rig.ControllerRig.leftController : Rig.ControllerRig.rightController;

        private static void Frames(int n) { for (int i = 0; i < n; i++) Engine.RunFrame(); }

        private static void RegisterInputCommands()
        {
            HostRunner.Commands["hand"] = rest =>
            {
                string[] w = Words(rest);
                HandOf(w[0]).transform.localPosition = new Vector3(F(w[1]), F(w[2]), F(w[3]));
                Frames(1);
            };
            HostRunner.Commands["head"] = rest =>
            {
                string[] w = Words(rest);
                Rig.physicsRig.m_head.localRotation = Quaternion.Euler(w.Length > 1 ? F(w[1]) : 0f, F(w[0]), 0f);
                Frames(1);
            };
            HostRunner.Commands["stick"] = rest =>
            {
                string[] w = Words(rest);
                ControllerOf(w[0]).thumbstickInput = new Vector2(F(w[1]), F(w[2]));
                Frames(1);
            };
            HostRunner.Commands["grip"] = rest => { string[] w = Words(rest); ControllerOf(w[0]).gripInput = F(w[1]); Frames(1); };
            HostRunner.Commands["trigger"] = rest => { string[] w = Words(rest); ControllerOf(w[0]).triggerInput = F(w[1]); Frames(1); };
            HostRunner.Commands["damage"] = rest => { Rig.health.TakeDamage(F(rest)); Frames(1); };
            HostRunner.Commands["jump"] = rest =>
            {
                var pelvis = Rig.physicsRig.m_pelvis.GetComponent<Rigidbody>();
                pelvis.velocity += Vector3.up * Rig.remapHeptaRig.JumpPower;
                Frames(1);
            };
            HostRunner.Commands["touch"] = rest =>
            {
                string[] w = Words(rest);
                Hand hand = HandOf(w[0]);
                // Come in from 25 cm in front of the button, wait there, then push the fingertip through it.
                if (!Aim(hand, w, 0.25f)) return;
                Frames(26);
                if (!Aim(hand, w, 0f)) return;
                // Pull back the way it came (the press may have replaced the page).
                Vector3 back = hand.transform.position - FindButton(w[1], w.Length > 2 ? w[2] : null).GetComponentInParent<Canvas>().transform.forward * 0.25f;
                Frames(2);
                hand.transform.position = back;
                Frames(2);
            };
            HostRunner.Commands["point"] = rest =>
            {
                string[] w = Words(rest);
                if (Aim(HandOf(w[0]), w, 0.1f)) Frames(1);
            };
        }

        /// <summary>The menu button showing the text (or the +/- button on that stepper row), on a world-space canvas.</summary>
        private static RectTransform FindButton(string text, string stepper)
        {
            var texts = Engine.AllObjects().OfType<Text>()
                .Where(t => t.isActiveAndEnabled && t.canvas != null && t.canvas.renderMode == RenderMode.WorldSpace)
                .ToList();
            Text label = texts.LastOrDefault(t => t.text.Trim() == text);
            if (label == null) return null;
            if (stepper == null)
                return label.transform.parent.GetComponent<Image>() != null ? label.transform.parent as RectTransform : label.rectTransform;
            // A stepper's buttons sit on the same row as its label.
            Transform canvas = label.canvas.transform;
            float y = canvas.InverseTransformPoint(label.transform.position).y;
            Text sign = texts.Where(t => t.text.Trim() == stepper && t.transform.parent.GetComponent<Image>() != null)
                .OrderBy(t => Mathf.Abs(canvas.InverseTransformPoint(t.transform.position).y - y)).FirstOrDefault();
            return sign != null ? sign.transform.parent as RectTransform : null;
        }

        /// <summary>
        /// Moves the hand so its fingertip is `front` metres in front of the button's centre. Without finger bones
        /// the fingertip is 12 cm out from the hand, on the line from the pelvis through the hand.
        /// </summary>
        private static bool Aim(Hand hand, string[] w, float front)
        {
            RectTransform button = FindButton(w[1], w.Length > 2 ? w[2] : null);
            if (button == null) { HostRunner.Log("[game] no menu button \"" + w[1] + (w.Length > 2 ? "\" " + w[2] : "\"")); return false; }
            Transform canvas = button.GetComponentInParent<Canvas>().transform;
            // The canvas faces away from the head, so its back (-forward) side is toward the player.
            Vector3 tip = button.position - canvas.forward * front;
            Vector3 pelvis = Rig.physicsRig.m_pelvis.position;
            Vector3 dir = (tip - pelvis).normalized;
            hand.transform.position = tip - dir * 0.12f;
            return true;
        }
    }
}
