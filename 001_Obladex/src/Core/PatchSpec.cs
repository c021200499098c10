/*
 * PatchSpec describes one Harmony patch to apply: the target type and method name, optional
 * argument types, prefix or postfix, priority, the patch method itself, and ids to order it before
 * or after. Of resolves the patch method by name and throws MissingMethodException at once when it
 * is not found.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Obladex.Commands;

namespace Obladex.Core;

/// <summary>
/// One Harmony patch: a static patch method in our own code applied to a
/// target method.
/// </summary>
internal sealed class PatchSpec
{
    public Type Target;
    public string Method;
    public Type[] Args;                  // null = unambiguous by name
    public PatchKind Kind;
    /// <summary>
    /// Harmony's normal priority unless Of is given another.
    /// </summary>
    public int Priority = HarmonyLib.Priority.Normal;
    public MethodInfo Patch;

    internal static PatchSpec Of(Type target, string method, Type[] args, PatchKind kind,
                               Type patchClass, string patchMethod, int priority = HarmonyLib.Priority.Normal)
    {
        MethodInfo patch = AccessTools.Method(patchClass, patchMethod, null, null);
        if (patch == null) throw new MissingMethodException(patchClass.FullName, patchMethod);
        return new PatchSpec { Target = target, Method = method, Args = args, Kind = kind, Patch = patch, Priority = priority };
    }

    public string[] Before;              // ids this patch runs before
    public string[] After;               // ids this patch runs after

    /// <summary>Declare the patch ids this one must run before.</summary>
    internal PatchSpec RunsBefore(params string[] ids) { Before = ids; return this; }
    /// <summary>Declare the patch ids this one must run after.</summary>
    internal PatchSpec RunsAfter(params string[] ids) { After = ids; return this; }

    public string Describe()
    {
        // Player, "Load", [ZPackage] gives "Player.Load(ZPackage)"; with Args null it gives
        // "Player.Load". A spec whose type was not found gives "(no type).Load".
        return (Target == null ? "(no type)" : Target.Name) + "." + Method + (Args == null ? "" : "(" + string.Join(",", Array.ConvertAll(Args, a => a.Name)) + ")");
    }
}
