// Stand-in for MonoMod's hook generator: no code is patched. The hooks are kept, and a hookable
// stand-in method runs through them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new();

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> methodHooks))
            {
                hooks[method] = methodHooks = new();
            }
            methodHooks.Add(hookDelegate);
        }

        /// <summary>
        /// Wraps orig in the hooks added for method. Each hook is given the method without it as
        /// orig, so the last hook added runs first.
        /// </summary>
        internal static Action<T> Hooked<T>(MethodBase method, Action<T> orig)
        {
            foreach (Delegate hook in hooks.TryGetValue(method, out List<Delegate> methodHooks) ? methodHooks : new())
            {
                Action<T> inner = orig;
                orig = self => ((Action<Action<T>, T>)hook)(inner, self);
            }
            return orig;
        }
    }
}
