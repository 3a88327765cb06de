/*
 * Installs two Harmony prefixes on game input handlers. One drops the tool Delete action for
 * keyboard Delete presses while the light-menu key is set to Delete. The other skips the board
 * tools' Escape handler whenever the editor's callback asks, unless the main menu or settings are
 * open. The key and callback live in static fields because the prefixes are static. Each hook is
 * optional, and failing to find or patch one only logs a warning.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace TSDynamicLights
{
    /// <summary>
    /// When the light menu is bound to Delete, TaleSpire's tool Delete action skips Delete key presses.
    /// Escape can also be held back from TaleSpire's board tools while the light editor asks for it.
    /// </summary>
    internal sealed class MenuDeleteBinding : IDisposable
    {
        private static ConfigEntry<KeyCode> _menuKey;
        private static Func<bool> _suppressEscape;
        private readonly Harmony _harmony = new Harmony("com.dalritra.talespire.dynamiclights.input");
        private MethodInfo _deleteHandler;
        private MethodInfo _escapeHandler;

        /// <summary>
        /// Reflects only the Delete hook; the Escape hook may be absent either way.
        /// </summary>
        public bool Ready => _deleteHandler != null;

        public MenuDeleteBinding(ConfigEntry<KeyCode> menuKey, Func<bool> suppressEscape, ManualLogSource log)
        {
            _menuKey = menuKey;
            _suppressEscape = suppressEscape;
            try
            {
                MethodInfo method = AccessTools.Method(typeof(ControllerManager.ActionEvent), "Performed",
                    new[] { typeof(InputAction.CallbackContext) });
                if (method == null) throw new MissingMethodException("TaleSpire's board input handler was not found.");
                _harmony.Patch(method, prefix: new HarmonyMethod(typeof(MenuDeleteBinding), nameof(AllowGameAction)));
                _deleteHandler = method;
            }
            catch (Exception ex)
            {
                log.LogWarning("Delete cannot be reserved for the light menu: " + ex.Message);
            }

            try
            {
                MethodInfo method = AccessTools.Method(typeof(BoardToolManager), "ControllerManager_OnEscapePress");
                if (method != null)
                {
                    _harmony.Patch(method, prefix: new HarmonyMethod(typeof(MenuDeleteBinding), nameof(AllowEscapeMenu)));
                    _escapeHandler = method;
                }
            }
            catch (Exception ex)
            {
                log.LogWarning("Escape suppression hook unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Returning false skips the original Performed. Any other action, a non-keyboard control,
        /// or another key passes through. The config value is read on every event, so changing the
        /// key takes effect without re-patching.
        /// </summary>
        private static bool AllowGameAction(ControllerManager.ActionEvent __instance, InputAction.CallbackContext context)
        {
            if (_menuKey?.Value != KeyCode.Delete || __instance != ControllerManager.ToolControls.Delete) return true;
            return !(context.control is KeyControl key) || key.keyCode != Key.Delete;
        }

        /// <summary>
        /// Returning true lets the game's Escape handling run. Errors while checking menu state are
        /// swallowed, and the decision falls through to the editor callback.
        /// </summary>
        private static bool AllowEscapeMenu()
        {
            try
            {
                if (SingletonBehaviour<GUIManager>.HasInstance && GUIManager.MainMenuIsOpen) return true;
                if (GameSettings.IsOpen) return true;
            }
            catch { }
            return _suppressEscape?.Invoke() != true;
        }

        /// <summary>
        /// Statics are cleared so stale prefixes pass everything through. Each Unpatch removes only
        /// the prefix installed under this Harmony id.
        /// </summary>
        public void Dispose()
        {
            _menuKey = null;
            _suppressEscape = null;
            if (_deleteHandler != null) _harmony.Unpatch(_deleteHandler, HarmonyPatchType.Prefix, _harmony.Id);
            if (_escapeHandler != null) _harmony.Unpatch(_escapeHandler, HarmonyPatchType.Prefix, _harmony.Id);
        }
    }
}
