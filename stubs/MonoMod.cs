// Stand-in for MonoMod's hooks. Runtime detouring can't be had here, so the hooks of each method are kept,
// and the stand-in game methods that the plug-in hooks call through them: the newest hook first, each handed
// the next as its orig, the method's own body last.
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.RuntimeDetour.HookGen;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly MethodBase from;
        private readonly Delegate to;

        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
        }

        public void Apply() => HookEndpointManager.Add(from, to);
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        public static void Add(MethodBase method, Delegate hook) => HooksOf(method).Add(hook);
        public static void Remove(MethodBase method, Delegate hook) => HooksOf(method).Remove(hook);

        private static List<Delegate> HooksOf(MethodBase method)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> list)) hooks[method] = list = new List<Delegate>();
            return list;
        }

        internal static void Call<T>(MethodBase method, T self, Action<T> body)
        {
            Action<T> call = body;
            foreach (Action<Action<T>, T> hook in HooksOf(method).ToArray())
            {
                Action<T> orig = call;
                call = s => hook(orig, s);
            }
            call(self);
        }

        internal static void Call<T, TArg>(MethodBase method, T self, TArg arg, Action<T, TArg> body)
        {
            Action<T, TArg> call = body;
            foreach (Action<Action<T, TArg>, T, TArg> hook in HooksOf(method).ToArray())
            {
                Action<T, TArg> orig = call;
                call = (s, a) => hook(orig, s, a);
            }
            call(self, arg);
        }
    }
}
