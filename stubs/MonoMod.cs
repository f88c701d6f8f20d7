// Stand-in for MonoMod's hook manager, handed on to Harmony: a Harmony prefix on the hooked method
// runs its hooks in place of it. Only instance methods with no parameters and no result are hooked.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooksByMethod = new Dictionary<MethodBase, List<Delegate>>();

        /// <summary>
        /// The method whose next call runs its original body, set while the last hook calls on.
        /// </summary>
        [ThreadStatic]
        private static MethodBase originalCall;

        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooksByMethod.TryGetValue(method, out var hooks))
            {
                hooksByMethod[method] = hooks = new List<Delegate>();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            hooks.Add(hook);
        }

        /// <summary>
        /// Takes off a hook equal to one added: the same method and target.
        /// </summary>
        public static void Remove(MethodBase method, Delegate hook)
        {
            if (hooksByMethod.TryGetValue(method, out var hooks))
                hooks.Remove(hook);
        }

        private static bool Prefix(object __instance, MethodBase __originalMethod)
        {
            if (Equals(originalCall, __originalMethod))
            {
                originalCall = null;
                return true;
            }
            var hooks = hooksByMethod[__originalMethod].ToArray();
            if (hooks.Length == 0)
                return true;
            CallHook(__originalMethod, hooks, 0, __instance);
            return false;
        }

        /// <summary>
        /// Calls hooks[index] with a delegate that goes on to the next hook and, after the last,
        /// to the method's original body.
        /// </summary>
        private static void CallHook(MethodBase method, Delegate[] hooks, int index, object self)
        {
            if (index == hooks.Length)
            {
                originalCall = method;
                method.Invoke(self, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
            var hook = hooks[index];
            Action<object> callNext = next => CallHook(method, hooks, index + 1, next);
            var origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            var orig = Delegate.CreateDelegate(origType, callNext.Target, callNext.Method);
            hook.Method.Invoke(hook.Target, BindingFlags.DoNotWrapExceptions, null, new[] { orig, self }, null);
        }
    }
}
