// Stand-in for the game's console: the commands registered at its start, its log, and the lines
// typed into it.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ConsoleScript : MonoBehaviour
{
    public static List<Command> Commands = new List<Command>();
    public static ConsoleScript instance;

    /// <summary>True while the console is open.</summary>
    public bool active;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        RegisterAllCommands();
    }

    /// <summary>Registers the game's own commands into Commands; none of them stand in here.</summary>
    private void RegisterAllCommands()
    {
    }

    public void LogToConsole(string text)
    {
        Debug.Log(text);
    }

    /// <summary>Not the game's API: runs a typed line; the command named by its first word gets the line's words.
    /// A command's exception is logged, and the console goes on.</summary>
    public void RunLine(string line)
    {
        string[] args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        Command command = Commands.Find(c => c.name == args[0]);
        if (command == null)
        {
            LogToConsole("Unknown command: " + args[0]);
            return;
        }
        try
        {
            command.action(args);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }
}

public class Command
{
    public string name;
    public string description;
    public Action<string[]> action;
    public Dictionary<int, List<string>> suggestions;
    public (string, string)[] parameters;

    public Command(string name, string description, Action<string[]> action, Dictionary<int, List<string>> suggestions, (string, string)[] parameters)
    {
        this.name = name;
        this.description = description;
        this.action = action;
        this.suggestions = suggestions;
        this.parameters = parameters;
    }
}
