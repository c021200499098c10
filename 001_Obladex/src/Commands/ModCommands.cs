/*
 * Console commands that mods add through Obladex: each CommandDef is registered with the game's
 * console under its name and runs with a CommandContext that splits the typed line (Pure
 * CommandLine) and replies on the console it was typed into. A name the game or another mod
 * already holds is refused (Pure CommandAdmissionRules); names added before Init wait for it.
 */
using System;
using System.Collections.Generic;
using Obladex.Core;
using Obladex.Pure;

namespace Obladex.Commands;

/// <summary>One console command: its name, help text, what it runs and its tab options.</summary>
public sealed class CommandDef
{
    public string Name;
    public string Description;
    public CommandAccess Access;
    public Action<CommandContext> Run;
    public Func<List<string>> Options;
}

/// <summary>What a running command sees: its arguments and a way to answer.</summary>
public sealed class CommandContext
{
    private readonly string[] _args;
    private readonly Terminal _terminal;

    internal CommandContext(string[] args, Terminal terminal) { _args = args; _terminal = terminal; }

    /// <summary>The n-th argument after the command's name, or "" when there is none.</summary>
    public string Arg(int n) { return n >= 0 && n < _args.Length ? _args[n] : ""; }

    public void Reply(string text)
    {
        if (_terminal != null) _terminal.AddString(text);
        else if (global::Console.instance != null) global::Console.instance.Print(text);
    }
}

/// <summary>The registry of commands added through Obladex.</summary>
public static class ModCommands
{
    private static readonly Dictionary<string, CommandDef> Exposed = new Dictionary<string, CommandDef>(StringComparer.OrdinalIgnoreCase);
    private static readonly List<CommandDef> Waiting = new List<CommandDef>();
    private static bool _ready;

    public static int Count { get { return Exposed.Count; } }

    internal static void Init()
    {
        _ready = true;
        foreach (CommandDef def in Waiting.ToArray()) Add(def);
        Waiting.Clear();
    }

    /// <summary>Adds a command; false when its name is already taken by a mod or the game.</summary>
    public static bool Add(CommandDef def)
    {
        if (def == null || string.IsNullOrEmpty(def.Name) || def.Run == null) throw new ArgumentException("A command needs a name and Run");
        switch (CommandAdmissionRules.Admit(def.Name, Exposed.ContainsKey(def.Name), _ready, n => Terminal.commands.ContainsKey(n.ToLowerInvariant())))
        {
            case CommandAdmission.Queued:
                Waiting.Add(def);
                return true;
            case CommandAdmission.RefusedDuplicate:
            case CommandAdmission.RefusedGame:
                Log.Warn("Command '" + def.Name + "' is already taken; not added");
                return false;
        }
        Exposed[def.Name] = def;
        new Terminal.ConsoleCommand(def.Name, def.Description ?? "", args => Execute(def, args),
            optionsFetcher: def.Options == null ? null : new Terminal.ConsoleOptionsFetcher(def.Options));
        return true;
    }

    private static void Execute(CommandDef def, Terminal.ConsoleEventArgs args)
    {
        string[] all = CommandLine.Split(args.FullLine);
        var context = new CommandContext(all.Length > 1 ? all[1..] : new string[0], args.Context);
        if (!CommandRules.Allowed(def.Access, Session.LocalIsAdmin)) { context.Reply(def.Name + ": only an admin may run this"); return; }
        try { def.Run(context); }
        catch (Exception e) { Log.Error("Command '" + def.Name + "' failed: " + e); context.Reply(def.Name + " failed: " + e.Message); }
    }
}
