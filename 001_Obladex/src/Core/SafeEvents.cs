/*
 * Raises event delegates one subscriber at a time, each call in its own try, so a throwing handler
 * is reported and the remaining handlers still run.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace Obladex.Core;

public static class SafeEvents
{
    /// <summary>Invokes a System.Action event, logging (not propagating) handler exceptions.</summary>
    public static void Invoke(Action handlers, string eventName)
    {
        if (handlers == null) return;
        foreach (Delegate d in handlers.GetInvocationList())
        {
            try { ((Action)d)(); }
            catch (Exception e) { Report(d, eventName, e); }
        }
    }

    /// <summary>Invokes an Action&lt;T&gt; event, logging (not propagating) handler exceptions.</summary>
    public static void Invoke<T>(Action<T> handlers, T arg, string eventName)
    {
        if (handlers == null) return;
        foreach (Delegate d in handlers.GetInvocationList())
        {
            try { ((Action<T>)d)(arg); }
            catch (Exception e) { Report(d, eventName, e); }
        }
    }

    internal static void Report(Delegate d, string eventName, Exception e)
    {
        // The log names the assembly that declares the handler's method, or "unknown" if that
        // cannot be found. A lambda subscribed by a mod reports that mod's assembly.
        string source = d.Method != null && d.Method.DeclaringType != null
            ? d.Method.DeclaringType.Assembly.GetName().Name : "unknown";
        Log.Error("A handler of " + eventName + " from " + source + " failed: " + e);
    }
}
