// Stand-in for the game's Resources content and data tables: the prefabs that structure files name and
// the plug-in configures (plain items, containers, a magazine, the plushie, the water bottle, lootboxes,
// a crystal, the geyser, the trader, the cold puff and pus sack, the lifepod light, corpses, the wall
// holes, the lore note, the climbing rope, the glowplant and the crystal distortion), registered with
// Resources at game start, with the item table (weights and loot categories), the Locale texts and the
// name of the Ground layer.
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public static class Prefabs
{
    public static void Register()
    {
        LayerMask.StandInSetLayerName(WorldGeneration.GroundLayer, "Ground");

        AddItem("scrap", 1f, "materials");
        // A plate weighs less the more it is worn.
        AddItem("metalplate", 4f, "materials", true);
        AddItem("bandage", 0.2f, "medical");
        AddItem("aquapple", 0.3f, "food");
        AddItem("popfruit", 0.3f, "food");
        AddItem("flashlight", 0.5f, "tools");
        AddItem("blueprint", 0.1f, "unobtainable");

        AddContainer("box", 1.5f, 10f, 5f);
        // A toolbox comes with a scrap inside.
        GameObject toolbox = AddContainer("toolbox", 2f, 8f, 4f);
        GameObject spare = Child(toolbox, "scrap");
        spare.AddComponent<Item>().id = "scrap";
        spare.SetActive(false);
        AddContainer("medkit", 0.8f, 2f, 0.5f);
        Item.itemInfos["medkit"].category = "medical";
        AddContainer("plasticbag", 0.1f, 4f, 2f);
        AddContainer("duffelbag", 1f, 20f, 8f);

        AmmoScript ammo = AddItem("smallmagazine", 0.3f, "weapons").AddComponent<AmmoScript>();
        ammo.itemType = AmmoScript.AmmoItemType.Magazine;
        ammo.maxRounds = ammo.rounds = 15;

        GameObject plushie = AddItem("plushie", 0.4f, "misc");
        PlushScript plush = plushie.AddComponent<PlushScript>();
        plush.possibleSprites = new[] { MakeSprite("plushiebear"), MakeSprite("plushiecat"), MakeSprite("plushiefrog") };
        SetField(plush, "possibleSounds", new[] { "bearsqueak", "catsqueak", "frogsqueak" });
        plushie.AddComponent<SpriteRenderer>().sprite = plush.possibleSprites[0];

        AddItem("waterbottle", 0.5f, "food").AddComponent<WaterContainerItem>().capacity = 1000f;

        AddBuilding("workbench", "Workbench", "A sturdy workbench.");
        BuildingEntity foodbox = AddBuilding("foodbox", "Food Box", "A box of food.").GetComponent<BuildingEntity>();
        foodbox.itemsDropOnDestroy = new[] { new ItemDrop { id = "aquapple", chance = 0.5f, conditionMin = 0.5f, conditionMax = 1f } };
        foodbox.itemCategoriesToAdd = new[] { "food" };
        foodbox.guaranteedDropAmount = 2;
        BuildingEntity medcrate = AddBuilding("medcrate", "Medical Crate", "A crate of medical supplies.").GetComponent<BuildingEntity>();
        medcrate.itemsDropOnDestroy = new[] { new ItemDrop { id = "bandage", chance = 0.5f, conditionMin = 1f, conditionMax = 1f } };
        medcrate.itemCategoriesToAdd = new[] { "medical" };
        medcrate.guaranteedDropAmount = 1;

        GameObject crystal = AddBuilding("crystalsmall", "Small Crystal", "A small glowing crystal.");
        crystal.AddComponent<CrystalBehaviour>();
        Child(crystal, "Light").AddComponent<Light2D>();
        Locale.currentLang.other["crystaleffect1"] = "It has one property.";
        Locale.currentLang.other["crystaleffect2"] = "It has two properties.";
        Locale.currentLang.other["crystaleffect3"] = "It has three properties.";
        Locale.currentLang.other["crystaleffect4"] = "It has four properties.";
        Locale.currentLang.other["crystaleffectmany"] = "It has many properties.";
        for (int layer = 1; layer <= 12; layer++) Locale.currentLang.other["layertitle" + layer] = "Layer " + layer;
        AddSprited("Special/CrystalDistort", "crystaldistort").GetComponent<SpriteRenderer>().sharedMaterial = new Material(Shader.Find("CrystalDistort"));

        AddBuilding("geyser", "Geyser", "It spouts liquid.").AddComponent<GeyserScript>();
        AddSprited("trader", "trader").AddComponent<TraderScript>();
        AddSprited("coldpuff", "coldpuff").AddComponent<ColdPuffScript>().openSprite = MakeSprite("coldpuffopen");
        AddSprited("pussack", "pussack").AddComponent<PusSackScript>().breakSprite = MakeSprite("pussackbroken");

        GameObject lifepodLight = AddBuilding("lifepodlight", "Lifepod Light", "A lamp from a lifepod.", "LifePodLight");
        Child(lifepodLight, "Light").AddComponent<Light2D>().intensity = 1.2f;
        Child(lifepodLight, "LightMask").AddComponent<SpriteRenderer>().color = new Color(1f, 1f, 1f, 0.5f);

        AddSprited("corpse", "corpse");
        for (int i = 1; i <= 8; i++)
        {
            AddSprited("corpse" + i, "corpse" + i);
        }
        AddSprited("animalcorpse", "animalcorpse");
        AddSprited("animalcorpse2", "animalcorpse2");

        // The wall holes: one sprite sheet of holes, with a light over three of them (pixels counted from the top left).
        GameObject wallholes = AddSprited("Special/wallholes", "wallholes", 512, 512, 32f);
        foreach (Vector2 hole in new[] { new Vector2(105f, 397f), new Vector2(348f, 86f), new Vector2(472f, 495f) })
        {
            Child(wallholes, "HoleLight").AddComponent<Light2D>().transform.localPosition = new Vector3(hole.x - 256f, 256f - hole.y) / 32f;
        }

        GameObject note = GameObject.StandInAsset("LoreNote");
        SurvivorNote survivorNote = note.AddComponent<SurvivorNote>();
        survivorNote.fonts = new[] { Font("experiment"), Font("milky"), Font("dune") };
        Child(note, "Text").AddComponent<TextMeshPro>().fontSize = 10f;
        Resources.StandInRegister("LoreNote", note);

        GameObject rope = GameObject.StandInAsset("climbingropeextended");
        rope.AddComponent<Climbable>();
        Child(rope, "Rope").AddComponent<SpriteRenderer>().sprite = MakeSprite("rope", 8, 200, 8f);
        Resources.StandInRegister("climbingropeextended", rope);

        AddSprited("glowplant", "glowplant").GetComponent<SpriteRenderer>().sharedMaterial = new Material(Shader.Find("Sprite-Lit-Default"));
        SignalParts.Register();
    }

    /// <summary>A plain item prefab and its entry in the item table.</summary>
    private static GameObject AddItem(string id, float weight, string category, bool scaleWeightWithCondition = false)
    {
        Item.itemInfos[id] = new ItemInfo { id = id, weight = weight, category = category, scaleWeightWithCondition = scaleWeightWithCondition };
        GameObject prefab = GameObject.StandInAsset(id);
        prefab.AddComponent<Item>().id = id;
        Resources.StandInRegister(id, prefab);
        return prefab;
    }

    private static GameObject AddContainer(string id, float weight, float maxWeight, float maxWeightPerItem)
    {
        Container container = AddItem(id, weight, "containers").AddComponent<Container>();
        container.maxWeight = maxWeight;
        container.maxWeightPerItem = maxWeightPerItem;
        return container.gameObject;
    }

    /// <summary>A building prefab (sprite, collider and BuildingEntity) with its name and description texts.</summary>
    internal static GameObject AddBuilding(string id, string fullName, string description, string path = null)
    {
        GameObject prefab = AddSprited(path ?? id, id);
        prefab.AddComponent<BoxCollider2D>();
        prefab.AddComponent<BuildingEntity>().id = id;
        Locale.currentLang.buildings[id] = fullName;
        Locale.currentLang.buildings[id + "dsc"] = description;
        return prefab;
    }

    internal static GameObject AddSprited(string path, string spriteName, int width = 16, int height = 16, float pixelsPerUnit = 16f)
    {
        GameObject prefab = GameObject.StandInAsset(spriteName);
        prefab.AddComponent<SpriteRenderer>().sprite = MakeSprite(spriteName, width, height, pixelsPerUnit);
        Resources.StandInRegister(path, prefab);
        return prefab;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = GameObject.StandInAsset(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static Sprite MakeSprite(string name, int width = 16, int height = 16, float pixelsPerUnit = 16f)
    {
        Sprite sprite = Sprite.Create(new Texture2D(width, height, TextureFormat.RGBA32, false), new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
        sprite.name = name;
        return sprite;
    }

    private static TMP_FontAsset Font(string name)
    {
        TMP_FontAsset font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        font.name = name;
        return font;
    }

    /// <summary>Sets a private serialized field, as the prefab's saved data does in the game.</summary>
    private static void SetField(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
