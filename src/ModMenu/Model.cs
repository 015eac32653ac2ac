/*
 * Declares two internal enums: EditorKind with seven values and ApplyMode with three.
 */
using System;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModMenu
{
    internal enum EditorKind { Toggle, Slider, Number, Enum, Flags, Choice, Text }
    internal enum ApplyMode { Live, Restart, Unknown }
}
