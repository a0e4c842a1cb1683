// Stand-in for the game's buildings and usable objects: BuildingEntity, UsableObject, the lifepod parts
// (button, pump, shower, controller), BioTerminalScript, ScrapEaterScript, TurretScript and FireInfo,
// MineScript, GunmineScript, GeyserScript, TraderScript and RangeF, ColdPuffScript, PusSackScript and
// SurvivorNote.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class BuildingEntity : MonoBehaviour
{
    public string id;
    public string fullName;
    public string description;
    public bool skipDescriptionSet;
    public bool requireGround = true;
    public float health = 100f;
    public bool cantHit;
    public Vector2Int blockPlacedOn;
    public ItemDrop[] itemsDropOnDestroy = new ItemDrop[0];
    public ItemDrop[] alwaysDrop = new ItemDrop[0];
    public string[] itemCategoriesToAdd = new string[0];
    public int guaranteedDropAmount;

    /// <summary>Set by Backgroundify: the building sits behind the world and has no collision.</summary>
    public bool isBackground;

    private void Start()
    {
        fullName = Locale.GetBuilding(id);
        if (!skipDescriptionSet)
        {
            description = Locale.GetBuilding(id + "dsc");
        }
    }

    private void Update()
    {
        if (!cantHit && health <= 0f)
        {
            Break();
        }
    }

    public void Backgroundify()
    {
        isBackground = true;
        foreach (Collider2D collider in GetComponentsInChildren<Collider2D>(true))
        {
            collider.enabled = false;
        }
    }

    /// <summary>Drops the building's items and destroys it.</summary>
    public void Break()
    {
        Vector2 pos = transform.position;
        foreach (ItemDrop drop in alwaysDrop)
        {
            Drop(drop, pos);
        }
        foreach (ItemDrop drop in itemsDropOnDestroy)
        {
            if (Random.value < drop.chance)
            {
                Drop(drop, pos);
            }
        }
        for (int i = 0; i < guaranteedDropAmount && itemCategoriesToAdd.Length > 0; i++)
        {
            string category = itemCategoriesToAdd[Random.Range(0, itemCategoriesToAdd.Length)];
            if (ItemLootPool.pool.TryGetValue(category, out List<string> ids) && ids.Count > 0)
            {
                Utils.Create(ids[Random.Range(0, ids.Count)], pos, 0f);
            }
        }
        Destroy(gameObject);
    }

    private static void Drop(ItemDrop drop, Vector2 pos)
    {
        GameObject created = Utils.Create(drop.id, pos, 0f);
        if (created != null && created.TryGetComponent(out Item item))
        {
            item.SetCondition(Random.Range(drop.conditionMin, drop.conditionMax));
        }
    }
}

public class UsableObject : MonoBehaviour
{
    public bool didLangString;
    public string toggleString = "Use";
    public float rangeMultiplier = 1f;

    /// <summary>Sends OnUse to every component of the object.</summary>
    public void Use()
    {
        gameObject.SendMessage("OnUse", SendMessageOptions.DontRequireReceiver);
    }
}

public class LifepodButton : MonoBehaviour
{
    public bool on;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUse()
    {
        on = !on;
    }
}

public class BioTerminalScript : MonoBehaviour
{
    public int timesUsed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUse()
    {
        timesUsed++;
    }
}

public class ScrapEaterScript : MonoBehaviour
{
    public int scrapEaten;

    /// <summary>Eats every loose scrap item within 2 units.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUse()
    {
        foreach (Item item in FindObjectsOfType<Item>())
        {
            if (item.id == null || !item.id.Contains("scrap") || item.transform.parent != null)
            {
                continue;
            }
            if (Vector2.Distance(item.transform.position, transform.position) <= 2f)
            {
                scrapEaten++;
                Destroy(item.gameObject);
            }
        }
    }
}

public class LifepodPump : MonoBehaviour
{
    public Vector2Int pumpIn;
    public Vector2Int pumpOut;

    private float nextPumpAt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (WorldGeneration.world != null)
        {
            pumpIn = WorldGeneration.world.WorldToBlockPos(transform.position + Vector3.down);
            pumpOut = WorldGeneration.world.WorldToBlockPos(transform.position);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        nextPumpAt = Time.time + 1f;
    }

    /// <summary>Once a second, moves the liquid at pumpIn to pumpOut when pumpOut is empty.</summary>
    private void Update()
    {
        FluidManager fluids = FluidManager.main;
        if (fluids == null || Time.time < nextPumpAt)
        {
            return;
        }
        nextPumpAt = Time.time + 1f;
        byte liquid = fluids.GetLiquid(pumpIn.x, pumpIn.y);
        if (liquid != 0 && fluids.GetLiquid(pumpOut.x, pumpOut.y) == 0)
        {
            fluids.SetLiquid(pumpIn.x, pumpIn.y, 0);
            fluids.SetLiquid(pumpOut.x, pumpOut.y, liquid);
        }
    }
}

public class LifepodShower : MonoBehaviour
{
    public bool showering;
    public float showerTime;

    public void Activate()
    {
        showering = true;
        showerTime = 5f;
    }

    private void Update()
    {
        if (!showering)
        {
            return;
        }
        showerTime -= Time.deltaTime;
        if (showerTime <= 0f)
        {
            showering = false;
        }
    }
}

public class LifepodController : MonoBehaviour
{
    public void ActivateShower()
    {
        LifepodShower shower = GetComponentInChildren<LifepodShower>(true);
        if (shower != null)
        {
            shower.Activate();
        }
    }
}

public struct FireInfo
{
    public Vector2 pos;
    public Vector2 dir;
    public Transform ignoreTrans;
}

public class TurretScript : MonoBehaviour
{
    /// <summary>Every shot fired, oldest first.</summary>
    public static readonly List<FireInfo> shotsFired = new List<FireInfo>();

    private bool didBeep;
    private float beepTime;
    private bool didShoot;

    public static void Shoot(FireInfo info)
    {
        shotsFired.Add(info);
    }

    /// <summary>After a beep, shoots along its right axis when the beep time runs out.</summary>
    private void Update()
    {
        if (!didBeep || didShoot)
        {
            return;
        }
        beepTime -= Time.deltaTime;
        if (beepTime <= 0f)
        {
            Shoot(new FireInfo { pos = transform.position, dir = transform.right, ignoreTrans = transform });
            didShoot = true;
            didBeep = false;
        }
    }
}

public class MineScript : MonoBehaviour
{
    public float timeSincePressed;
    public BuildingEntity build;

    private bool pressed;
    private bool exploded;

    private void Awake()
    {
        build = GetComponent<BuildingEntity>();
    }

    /// <summary>Once pressed, explodes when 0.8 seconds have passed: every other building within 3 units loses 100 health.</summary>
    private void Update()
    {
        if (!pressed || exploded)
        {
            return;
        }
        timeSincePressed += Time.deltaTime;
        if (timeSincePressed < 0.8f)
        {
            return;
        }
        exploded = true;
        foreach (BuildingEntity other in FindObjectsOfType<BuildingEntity>())
        {
            if (other != build && Vector2.Distance(other.transform.position, transform.position) <= 3f)
            {
                other.health -= 100f;
            }
        }
        if (build != null)
        {
            build.health = 0f;
        }
    }
}

public class GunmineScript : MonoBehaviour
{
    public float cooldown;

    private bool didReload = true;

    private void Update()
    {
        if (cooldown <= 0f)
        {
            return;
        }
        cooldown -= Time.deltaTime;
        if (cooldown <= 0f)
        {
            didReload = true;
        }
    }
}

public class GeyserScript : MonoBehaviour
{
    private byte liquidType = 1;
    private float nextSpoutAt;

    /// <summary>Every 2 seconds, puts its liquid in the block above it.</summary>
    private void Update()
    {
        if (FluidManager.main == null || WorldGeneration.world == null || Time.time < nextSpoutAt)
        {
            return;
        }
        nextSpoutAt = Time.time + 2f;
        Vector2Int cell = WorldGeneration.world.WorldToBlockPos(transform.position + Vector3.up);
        FluidManager.main.SetLiquid(cell.x, cell.y, liquidType);
    }
}

public struct RangeF
{
    public float min;
    public float max;

    public RangeF(float min, float max)
    {
        this.min = min;
        this.max = max;
    }
}

public class TraderScript : MonoBehaviour
{
    /// <summary>The x range the trader keeps to.</summary>
    public RangeF MoveRange;

    private void Update()
    {
        if (MoveRange.max <= MoveRange.min)
        {
            return;
        }
        Vector3 pos = transform.position;
        pos.x = Mathf.Clamp(pos.x, MoveRange.min, MoveRange.max);
        transform.position = pos;
    }
}

public class ColdPuffScript : MonoBehaviour
{
    public Sprite openSprite;

    private bool blown;
}

public class PusSackScript : MonoBehaviour
{
    public Sprite breakSprite;

    private bool broke;
}

public class SurvivorNote : MonoBehaviour
{
    public string loreString;
    public TMP_FontAsset[] fonts = new TMP_FontAsset[0];
    public TMP_FontAsset fontAsset;

    /// <summary>Shows the note's text, in its font when one is set.</summary>
    private void Start()
    {
        TMP_Text text = GetComponentInChildren<TMP_Text>(true);
        if (text == null)
        {
            return;
        }
        text.text = loreString;
        if (fontAsset != null)
        {
            text.font = fontAsset;
        }
    }
}
