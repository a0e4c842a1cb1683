// Stand-in for the game's developer console: ConsoleScript (the command list, the log, running a line)
// and Command (a named action with its autofill and argument help).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Command
{
    public string name;
    public string description;
    public Action<string[]> action;
    public Dictionary<int, List<string>> argAutofill;
    public (string name, string description)[] argHelp;

    public Command(string name, string description, Action<string[]> action,
        Dictionary<int, List<string>> argAutofill = null,
        (string name, string description)[] argHelp = null)
    {
        this.name = name;
        this.description = description;
        this.action = action;
        this.argAutofill = argAutofill;
        this.argHelp = argHelp;
    }
}

public class ConsoleScript : MonoBehaviour
{
    public static ConsoleScript instance;
    public static List<Command> Commands = new List<Command>();

    /// <summary>The lines shown in the console, oldest first.</summary>
    public List<string> log = new List<string>();

    private void Awake()
    {
        instance = this;
        RegisterAllCommands();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterAllCommands()
    {
        Commands.Clear();
        Commands.Add(new Command("help", "Lists the commands.", args =>
        {
            foreach (Command command in Commands)
            {
                LogToConsole(command.name + " - " + command.description);
            }
        }));
        Commands.Add(new Command("clear", "Clears the console.", args => log.Clear()));
        Commands.Add(new Command("save", "Saves the run.", args =>
        {
            CheckForWorld();
            SaveSystem.SaveGame();
            LogToConsole("Game saved.");
        }));
        PlayerCommands.Register(this);
        SignalParts.RegisterCommands(this);
    }

    public void LogToConsole(string text)
    {
        log.Add(text);
        System.Console.WriteLine(text);
    }

    /// <summary>Runs one console line: the first word names the command, args[0] is that name.</summary>
    public void ExecuteCommand(string line)
    {
        string[] args = (line ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0)
        {
            return;
        }

        LogToConsole("> " + line.Trim());
        Command command = Commands.Find(c => string.Equals(c.name, args[0], StringComparison.OrdinalIgnoreCase));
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
            LogToConsole(e.Message);
        }
    }

    /// <summary>desired is the number of arguments after the command name.</summary>
    public void CheckArgumentCount(string[] args, int desired)
    {
        int given = args.Length - 1;
        if (given != desired)
        {
            throw new Exception("Expected " + desired + " argument(s) but got " + given + ".");
        }
    }

    public void CheckForWorld()
    {
        if (WorldGeneration.world == null)
        {
            throw new Exception("No world is loaded.");
        }
    }

    public bool ParseBool(string s)
    {
        if (bool.TryParse(s, out bool value))
        {
            return value;
        }
        throw new Exception("'" + s + "' is not true or false.");
    }

    public float ParseFloat(string s)
    {
        if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
        {
            return value;
        }
        throw new Exception("'" + s + "' is not a number.");
    }
}
