// Stand-in for the game's own assembly (the host program, not to be had here), part 3: the console
// commands and the two text windows (console and chat) that show lines. A shown line is kept and
// printed to standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, ConsoleCommand> s_commands =
        new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public readonly List<string> m_lines = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    /// <summary>A typed line split into words; args[0] is the command's name.</summary>
    public sealed class ConsoleEventArgs
    {
        public ConsoleEventArgs(string[] args, Terminal context)
        {
            Args = args;
            Context = context;
        }

        public string[] Args { get; }
        public Terminal Context { get; }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    /// <summary>Creating a command registers it by name; a later one of the same name replaces it.</summary>
    public sealed class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            Action = action;
            s_commands[command] = this;
        }

        public string Command { get; }
        public string Description { get; }
        public ConsoleEvent Action { get; }
    }

    /// <summary>Registers the built-in commands (here only help, which lists them all).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        _ = new ConsoleCommand("help", "Lists the commands", args =>
        {
            foreach (ConsoleCommand command in s_commands.Values.OrderBy(c => c.Command))
            {
                args.Context.AddString(command.Command + " - " + command.Description);
            }
        });
    }

    /// <summary>Runs one typed console line.</summary>
    public void TryRunCommand(string text)
    {
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return;
        if (s_commands.TryGetValue(words[0], out ConsoleCommand command)) command.Action(new ConsoleEventArgs(words, this));
        else AddString("Unknown command: " + words[0]);
    }

    public void AddString(string text)
    {
        m_lines.Add(text);
        System.Console.WriteLine(text);
    }
}

public sealed class Console : Terminal
{
    public static Console instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public sealed class Chat : Terminal
{
    public static Chat instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
