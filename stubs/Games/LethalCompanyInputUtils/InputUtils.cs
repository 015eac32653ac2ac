// Stand-in for LethalCompanyInputUtils: the library plug-in itself, and its API (LcInputActions, whose constructor
// creates and enables one Input System action per [InputAction] property, bound to the attribute's keyboard path).
using System;
using System.Reflection;
using BepInEx;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils
{
    [BepInPlugin(Guid, "LethalCompanyInputUtils", "0.7.7")]
    public class LethalCompanyInputUtilsPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.rune580.LethalCompanyInputUtils";
        private void Awake() => Logger.LogInfo("InputUtils loaded");
    }
}

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public InputActionAttribute(string kbmPath) { KbmPath = kbmPath; }
        public string KbmPath { get; }
        /// <summary>The name shown for the action in the game's key binds.</summary>
        public string Name { get; set; }
    }

    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            var map = new InputActionMap(GetType().Name);
            foreach (PropertyInfo p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attr = p.GetCustomAttribute<InputActionAttribute>();
                if (attr == null || p.PropertyType != typeof(InputAction)) continue;
                InputAction action = map.AddAction(attr.Name ?? p.Name, InputActionType.Button, attr.KbmPath);
                p.SetValue(this, action);
            }
            map.Enable();
            Asset = map;
        }

        public InputActionMap Asset { get; }
    }
}
