// Stand-in for the game's player controls as console commands: climb takes hold of the ladder or rope
// in reach and climbs it, as holding up or down at a ladder does in the game.
using System;

public static class PlayerCommands
{
    private const float ClimbSpeed = 3f;

    public static void Register(ConsoleScript console)
    {
        ConsoleScript.Commands.Add(new Command("climb", "Climbs the ladder or rope in reach: climb <up|down|stop>", args =>
        {
            console.CheckArgumentCount(args, 1);
            Body body = RequireBody();
            switch (args[1].ToLowerInvariant())
            {
                case "up":
                case "down":
                    if (!body.StartClimbing(args[1].ToLowerInvariant() == "up" ? ClimbSpeed : -ClimbSpeed))
                    {
                        throw new Exception("Nothing to climb within reach.");
                    }
                    console.LogToConsole("Climbing " + args[1].ToLowerInvariant() + " from " + (UnityEngine.Vector2)body.transform.position + ".");
                    break;
                case "stop":
                    body.StopClimbing();
                    console.LogToConsole("Let go at " + (UnityEngine.Vector2)body.transform.position + ".");
                    break;
                default:
                    throw new Exception("Usage: climb <up|down|stop>");
            }
        }));
    }

    internal static Body RequireBody()
    {
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body == null)
        {
            throw new Exception("There is no player.");
        }
        return body;
    }
}
