// Stand-in for the game's items: Item and ItemInfo (the item table), ItemDrop, ItemLootPool, Container,
// WaterContainerItem, AmmoScript, CustomItemBehaviour and PlushScript.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemInfo
{
    public string id;
    public float weight;
    public bool scaleWeightWithCondition;

    /// <summary>The loot category the item is found under; empty for none.</summary>
    public string category = string.Empty;
}

[Serializable]
public class ItemDrop
{
    public string id;
    public float chance;
    public float conditionMin;
    public float conditionMax;
}

public class Item : MonoBehaviour
{
    /// <summary>Every item the game knows, by id.</summary>
    public static readonly Dictionary<string, ItemInfo> itemInfos = new Dictionary<string, ItemInfo>(StringComparer.OrdinalIgnoreCase);

    public string id;
    public float condition = 1f;

    public float totalWeight
    {
        get
        {
            ItemInfo info = GetItem(id);
            if (info == null)
            {
                return 0f;
            }
            return info.scaleWeightWithCondition ? Mathf.Lerp(0.1f, info.weight, condition) : info.weight;
        }
    }

    public static ItemInfo GetItem(string id)
    {
        return id != null && itemInfos.TryGetValue(id, out ItemInfo info) ? info : null;
    }

    public void SetCondition(float condition)
    {
        this.condition = condition;
    }
}

public static class ItemLootPool
{
    /// <summary>Item ids by loot category.</summary>
    public static Dictionary<string, List<string>> pool = new Dictionary<string, List<string>>();

    public static void InitializePool()
    {
        pool = new Dictionary<string, List<string>>();
        foreach (ItemInfo info in Item.itemInfos.Values)
        {
            if (string.IsNullOrEmpty(info.category))
            {
                continue;
            }
            if (!pool.TryGetValue(info.category, out List<string> ids))
            {
                ids = new List<string>();
                pool[info.category] = ids;
            }
            ids.Add(info.id);
        }
    }
}

public class Container : MonoBehaviour
{
    public float maxWeight;
    public float maxWeightPerItem;

    /// <summary>The weight of the items held as direct children.</summary>
    public float GetHoldingWeight()
    {
        float weight = 0f;
        foreach (Transform child in transform)
        {
            if (child.TryGetComponent(out Item item))
            {
                weight += item.totalWeight;
            }
        }
        return weight;
    }

    public bool CanHoldItem(Item item)
    {
        return item != null && item.totalWeight <= maxWeightPerItem &&
               GetHoldingWeight() + item.totalWeight <= maxWeight;
    }

    /// <summary>Puts the item inside: a hidden child of the container.</summary>
    public void LoadItem(Item item)
    {
        item.transform.SetParent(transform, false);
        item.transform.localPosition = Vector3.zero;
        item.gameObject.SetActive(false);
    }
}

public class WaterContainerItem : MonoBehaviour
{
    /// <summary>Capacity in millilitres.</summary>
    public float capacity = 1000f;

    /// <summary>Millilitres held, by liquid id.</summary>
    public Dictionary<string, float> liquids = new Dictionary<string, float>();

    public float SpaceLeft => capacity - liquids.Values.Sum();

    private void Awake()
    {
        // Each copy holds its own liquids (a copy of the prefab's).
        liquids = new Dictionary<string, float>(liquids);
    }

    public void DrainAll()
    {
        liquids.Clear();
    }

    public void AddLiquid(string id, float amount)
    {
        float added = Mathf.Min(amount, SpaceLeft);
        if (added <= 0f)
        {
            return;
        }
        liquids.TryGetValue(id, out float held);
        liquids[id] = held + added;
    }
}

public class AmmoScript : MonoBehaviour
{
    public enum AmmoItemType
    {
        Magazine
    }

    public AmmoItemType itemType;
    public int maxRounds;
    public int rounds;
}

public class CustomItemBehaviour : MonoBehaviour
{
    /// <summary>Keeps the item's visual, its first child, centred on the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Transform visual = transform.GetChild(0);
        visual.localPosition = Vector3.zero;
    }
}

public class PlushScript : MonoBehaviour
{
    public Sprite[] possibleSprites = new Sprite[0];
    public int index;
    private string[] possibleSounds = new string[0];
    private string selectedSound;

    private void Awake()
    {
        if (possibleSprites.Length == 0)
        {
            return;
        }
        index = UnityEngine.Random.Range(0, possibleSprites.Length);
        SpriteRenderer sprite = GetComponent<SpriteRenderer>();
        if (sprite != null)
        {
            sprite.sprite = possibleSprites[index];
        }
        if (index < possibleSounds.Length)
        {
            selectedSound = possibleSounds[index];
        }
    }
}
