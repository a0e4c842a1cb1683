// Stand-in for the game's usable and triggered parts: the lifepod button, the bio terminal, the scrap eater,
// the reinforced door, the lifepod shower and pump, the turret, the landmine and the gunmine, and the stone
// plant that background objects are cloned from; registered with Resources at game start, with the names of
// the layers the game's hover looks at. And the player's hands and use as console commands: point at or use
// what is at a world point, hold an item and use it.
using System;
using System.Linq;
using UnityEngine;

public static class SignalParts
{
    public static void Register()
    {
        LayerMask.StandInSetLayerName(9, "Item");
        LayerMask.StandInSetLayerName(10, "Descriptor");
        LayerMask.StandInSetLayerName(11, "Limb");
        LayerMask.StandInSetLayerName(12, "Body");

        Prefabs.AddSprited("stoneplant", "stoneplant");
        GameObject button = Prefabs.AddSprited("lifepodbutton", "lifepodbutton");
        button.AddComponent<BoxCollider2D>();
        button.AddComponent<UsableObject>();
        button.AddComponent<LifepodButton>();
        GameObject terminal = Prefabs.AddBuilding("bioterminal", "Bio Terminal", "It reads who touches it.");
        terminal.AddComponent<UsableObject>();
        terminal.AddComponent<BioTerminalScript>();
        GameObject eater = Prefabs.AddBuilding("scrapeater", "Scrap Eater", "It eats scrap lying around it.");
        eater.AddComponent<UsableObject>();
        eater.AddComponent<ScrapEaterScript>();
        Prefabs.AddBuilding("reinforceddoor", "Reinforced Door", "A heavy door.");
        Prefabs.AddBuilding("lifepodshower", "Lifepod Shower", "Washes whoever stands in it.").AddComponent<LifepodShower>();
        Prefabs.AddBuilding("lifepodpump", "Lifepod Pump", "Pumps liquid out of the lifepod.").AddComponent<LifepodPump>();
        Prefabs.AddBuilding("turret", "Turret", "It beeps, then shoots.").AddComponent<TurretScript>();
        Prefabs.AddBuilding("landmine", "Landmine", "Do not step on it.").AddComponent<MineScript>();
        // The gunmine is a landmine that shoots (its object and sprite are named gunmine).
        GameObject gunmine = Prefabs.AddSprited("gunmine", "gunmine");
        gunmine.AddComponent<BoxCollider2D>();
        gunmine.AddComponent<BuildingEntity>().id = "landmine";
        gunmine.AddComponent<GunmineScript>();
        gunmine.AddComponent<ParticleSystem>();
    }

    /// <summary>The player's reach for picking up an item.</summary>
    private const float Reach = 10f;

    public static void RegisterCommands(ConsoleScript console)
    {
        ConsoleScript.Commands.Add(new Command("point", "Moves the mouse over a world point (hovering what is there): point <x> <y>", args =>
        {
            console.LogToConsole("Pointing at " + PointAt(console, args) + ".");
        }));
        ConsoleScript.Commands.Add(new Command("use", "Uses what is at a world point, as E does under the mouse: use <x> <y>", args =>
        {
            Vector2 at = PointAt(console, args);
            Input.StandInSetKey(KeyCode.E, true);
            Input.StandInSetKey(KeyCode.E, false);
            console.LogToConsole("Using " + at + ".");
        }));
        ConsoleScript.Commands.Add(new Command("hold", "Picks up the nearest item with that id within reach into the hand: hold <itemId>", args =>
        {
            console.CheckArgumentCount(args, 1);
            Body body = PlayerCommands.RequireBody();
            Item item = UnityEngine.Object.FindObjectsOfType<Item>()
                .Where(i => string.Equals(i.id, args[1], StringComparison.OrdinalIgnoreCase) && !body.hands.Contains(i))
                .OrderBy(i => Vector2.Distance(i.transform.position, body.transform.position))
                .FirstOrDefault(i => Vector2.Distance(i.transform.position, body.transform.position) <= Reach);
            if (item == null)
            {
                throw new Exception("No " + args[1] + " within reach.");
            }
            body.hands[body.handSlot] = item;
            item.transform.SetParent(body.transform);
            item.transform.localPosition = Vector3.zero;
            console.LogToConsole("Holding " + item.id + ".");
        }));
        ConsoleScript.Commands.Add(new Command("useitem", "Uses the held item: with a left click, or from the inventory: useitem [click|inventory]", args =>
        {
            Body body = PlayerCommands.RequireBody();
            if (!body.HoldingItem(body.handSlot))
            {
                throw new Exception("Nothing in hand.");
            }
            if (args.Length > 1 && args[1].ToLowerInvariant() == "inventory")
            {
                Item held = body.GetItem(body.handSlot);
                console.LogToConsole("Using " + held.id + " from the inventory.");
                body.UseItem(held);
                return;
            }
            Input.StandInSetMouseButton(0, true);
            Input.StandInSetMouseButton(0, false);
            console.LogToConsole("Clicking with " + body.GetItem(body.handSlot).id + ".");
        }));
    }

    private static Vector2 PointAt(ConsoleScript console, string[] args)
    {
        console.CheckArgumentCount(args, 2);
        Vector2 at = new Vector2(console.ParseFloat(args[1]), console.ParseFloat(args[2]));
        Camera camera = Camera.main;
        if (camera == null)
        {
            throw new Exception("There is no camera.");
        }
        Input.StandInSetMousePosition(camera.WorldToScreenPoint(at));
        return at;
    }
}
