// Stand-in for MonoMod.RuntimeDetour's Hook, handed on to Lib.Harmony: a Harmony prefix sends every
// call of the target to the static handler, whose first parameter is a delegate that runs the
// original (or the hook made before it), then the instance and the arguments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.Hook");
        private static readonly Dictionary<MethodBase, List<Hook>> chains = new Dictionary<MethodBase, List<Hook>>();
        /// <summary>Set just before the original is invoked, so the prefix lets that one call through.</summary>
        [ThreadStatic] private static bool passThrough;

        private readonly MethodBase target;
        private readonly MethodInfo handler;
        private readonly Delegate orig;

        /// <summary>Live once constructed; throws when the handler's signature does not line up.</summary>
        public Hook(MethodBase from, MethodInfo to)
        {
            Type returnType = from is MethodInfo method ? method.ReturnType : typeof(void);
            var expected = new List<Type>();
            if (!from.IsStatic) { expected.Add(from.DeclaringType); }
            expected.AddRange(from.GetParameters().Select(p => p.ParameterType));

            Type[] handlerArgs = to.GetParameters().Select(p => p.ParameterType).ToArray();
            MethodInfo invoke = handlerArgs.Length > 0 && typeof(Delegate).IsAssignableFrom(handlerArgs[0])
                ? handlerArgs[0].GetMethod("Invoke") : null;
            if (!to.IsStatic || invoke == null || to.ReturnType != returnType || invoke.ReturnType != returnType
                || !handlerArgs.Skip(1).SequenceEqual(expected)
                || !invoke.GetParameters().Select(p => p.ParameterType).SequenceEqual(expected))
            {
                throw new InvalidOperationException($"{to.DeclaringType?.Name}.{to.Name} does not line up with {from.DeclaringType?.Name}.{from.Name}");
            }

            target = from;
            handler = to;
            ParameterExpression[] parameters = expected.Select(Expression.Parameter).ToArray();
            Expression call = Expression.Call(Expression.Constant(this), typeof(Hook).GetMethod(nameof(CallNext), BindingFlags.NonPublic | BindingFlags.Instance),
                                              Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            if (returnType != typeof(void)) { call = Expression.Convert(call, returnType); }
            orig = Expression.Lambda(handlerArgs[0], call, parameters).Compile();

            if (!chains.TryGetValue(from, out List<Hook> chain))
            {
                chains[from] = chain = new List<Hook>();
                string prefix = returnType == typeof(void) ? nameof(VoidPrefix) : nameof(Prefix);
                harmony.Patch(from, new HarmonyMethod(typeof(Hook).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static)));
            }
            chain.Add(this);
        }

        public void Dispose()
        {
            if (!chains.TryGetValue(target, out List<Hook> chain) || !chain.Remove(this)) { return; }
            if (chain.Count > 0) { return; }
            chains.Remove(target);
            harmony.Unpatch(target, HarmonyPatchType.Prefix, harmony.Id);
        }

        private static bool VoidPrefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            object result = null;
            return Prefix(__instance, __args, __originalMethod, ref result);
        }

        private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod, ref object __result)
        {
            if (passThrough)
            {
                passThrough = false;
                return true;
            }
            if (!chains.TryGetValue(__originalMethod, out List<Hook> chain) || chain.Count == 0) { return true; }
            __result = chain[chain.Count - 1].Run(__originalMethod.IsStatic ? __args : new[] { __instance }.Concat(__args).ToArray());
            return false;
        }

        private object Run(object[] selfAndArgs) => Invoke(handler, null, new object[] { orig }.Concat(selfAndArgs).ToArray());

        /// <summary>The orig delegate: the hook made before this one, else the original body.</summary>
        private object CallNext(object[] selfAndArgs)
        {
            List<Hook> chain = chains[target];
            int index = chain.IndexOf(this);
            if (index > 0) { return chain[index - 1].Run(selfAndArgs); }

            object instance = target.IsStatic ? null : selfAndArgs[0];
            passThrough = true;
            try { return Invoke(target, instance, selfAndArgs.Skip(target.IsStatic ? 0 : 1).ToArray()); }
            finally { passThrough = false; }
        }

        private static object Invoke(MethodBase method, object instance, object[] args)
        {
            try { return method.Invoke(instance, args); }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
