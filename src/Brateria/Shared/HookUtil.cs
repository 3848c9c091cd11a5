using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.RuntimeDetour;

namespace Brateria.Shared
{
    /// <summary>
    /// Manual hook installation from a hand-built GameMethod, plus the shared
    /// lifetime list so every hook can be disposed together.
    /// </summary>
    static class HookUtil
    {
        /// <summary>
        /// Each Hook stays referenced here until DisposeAll; disposing it removes its detour.
        /// </summary>
        static readonly List<Hook> hooks = new List<Hook>();

        /// Adds a managed hook against a hand-built member (GameMethod) and a
        /// handler in handlerType. Returns false and logs a clear message when
        /// either side is missing, so a game update logs one line instead of
        /// throwing in Awake.
        internal static bool Add(GameMethod method, Type handlerType, string handler)
        {
            MethodInfo target = method.Find();
            if (target == null)
            {
                Log.Warn($"{method} not found (game updated?). The feature using it is disabled.");
                return false;
            }

            // The handler must be static, but may be public or private. An instance handler is
            // reported as not found.
            MethodInfo replacement = handlerType.GetMethod(handler,
                BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (replacement == null)
            {
                Log.Error($"Hook handler {handlerType.Name}.{handler} not found (mod bug). {method} is not hooked.");
                return false;
            }

            try
            {
                // The detour is live once this constructor returns. A target and handler whose
                // signatures do not line up throw here.
                hooks.Add(new Hook(target, replacement));
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to hook {method}: {ex}");
                return false;
            }
        }

        internal static void DisposeAll()
        {
            foreach (Hook hook in hooks) { hook.Dispose(); }
            // Cleared so a second DisposeAll does not dispose the same hooks again.
            hooks.Clear();
        }
    }
}
