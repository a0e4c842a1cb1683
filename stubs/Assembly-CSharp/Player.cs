// Stand-in for the game's player: PlayerCamera (input, hover and alerts), Body (hands, use, and taking
// hold of a climbable in reach and climbing it), Limb, Climbable (ropes and ladders), PauseHandler and
// GlobalDark (the tooltip).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerCamera : MonoBehaviour
{
    public enum SpeedType
    {
        Normal,
        Fastest
    }

    public static PlayerCamera main;

    public Body body;
    public SpriteRenderer hoverSquare;
    public Material mainScreenPass;
    public Material blurPass;
    public Material bonusPass;
    public Material damagePass;
    public SpeedType curTimeScale;

    /// <summary>The alerts shown to the player, oldest first.</summary>
    public List<string> alerts = new List<string>();

    private int cursor;

    private void Awake()
    {
        main = this;
    }

    private void OnDestroy()
    {
        if (main == this)
        {
            main = null;
        }
    }

    private void Update()
    {
        HandleInput();
    }

    public void DoAlert(string text, bool sfx = true)
    {
        alerts.Add(text);
        Debug.Log("[Alert] " + text);
    }

    /// <summary>Hover (a building's tooltip when nothing usable is hovered), then E uses the hovered object and the left mouse button uses the held item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleInput()
    {
        cursor = 0;
        UsableObject usableObject = null;
        HandleWorldHover(ref usableObject);

        Collider2D hovered = GetHoveredCollider();
        BuildingEntity build = hovered != null ? hovered.GetComponentInParent<BuildingEntity>() : null;
        if (build != null && usableObject == null)
        {
            HandleBuildingHover(build);
        }

        if (usableObject != null && Input.GetKeyDown(KeyCode.E))
        {
            usableObject.Use();
        }
        else if (body != null && Input.GetMouseButtonDown(0))
        {
            body.UseItemInHand();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleWorldHover(ref UsableObject usableObject)
    {
        Collider2D hovered = GetHoveredCollider();
        UsableObject usable = hovered != null ? hovered.GetComponentInParent<UsableObject>() : null;
        if (usable == null || body == null)
        {
            return;
        }

        float range = 10f * usable.rangeMultiplier;
        if (Vector2.Distance(body.transform.position, usable.transform.position) < range)
        {
            usableObject = usable;
            cursor = 4;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleBuildingHover(BuildingEntity build)
    {
        if (GlobalDark.main != null)
        {
            GlobalDark.main.SetTooltip((build.fullName, build.description));
        }
    }

    private Collider2D GetHoveredCollider()
    {
        Camera cam = GetComponent<Camera>();
        if (cam == null)
        {
            cam = Camera.main;
        }
        if (cam == null)
        {
            return null;
        }
        // The terrain itself is not hovered.
        return Physics2D.OverlapPoint(cam.ScreenToWorldPoint(Input.mousePosition), ~(1 << WorldGeneration.GroundLayer));
    }
}

public class Body : MonoBehaviour
{
    public Limb[] limbs = new Limb[0];
    public bool conscious = true;
    public bool standing = true;
    public int handSlot;
    public Item[] hands = new Item[2];
    public Climbable currentClimbable;
    public float climbableProgress;
    public float climbVelocity;

    private void Awake()
    {
        if (limbs.Length == 0)
        {
            limbs = GetComponentsInChildren<Limb>(true);
        }
    }

    private void Update()
    {
        if (currentClimbable != null)
        {
            HandleClimbing();
        }
    }

    public bool HoldingItem(int slot)
    {
        return slot >= 0 && slot < hands.Length && hands[slot] != null;
    }

    public Item GetItem(int slot)
    {
        return HoldingItem(slot) ? hands[slot] : null;
    }

    /// <summary>A click with the held item: the item is used.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItemInHand()
    {
        if (conscious && HoldingItem(handSlot))
        {
            GetItem(handSlot).gameObject.SendMessage("OnUse", SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>The inventory's use of an item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Item item)
    {
        if (item != null)
        {
            item.gameObject.SendMessage("OnUse", SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// Takes hold of the nearest active climbable within 1 unit of the body, at the point nearest to
    /// it, and climbs it at velocity (up when positive); false when none is in reach.
    /// </summary>
    public bool StartClimbing(float velocity)
    {
        Climbable nearest = null;
        float nearestGap = 1f;
        float progress = 0f;
        foreach (Climbable climbable in Climbable.allClimbables)
        {
            if (!climbable.isActiveAndEnabled)
            {
                continue;
            }
            float along = climbable.GetNearestDistance(transform.position, out float gap);
            if (gap <= nearestGap)
            {
                nearest = climbable;
                nearestGap = gap;
                progress = along;
            }
        }
        if (nearest == null)
        {
            return false;
        }
        currentClimbable = nearest;
        climbableProgress = progress;
        climbVelocity = velocity;
        return true;
    }

    public void StopClimbing()
    {
        currentClimbable = null;
        climbVelocity = 0f;
    }

    /// <summary>Moves the body along its climbable by climbVelocity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleClimbing()
    {
        if (currentClimbable == null)
        {
            return;
        }
        climbableProgress += climbVelocity * Time.deltaTime;
        climbableProgress = Mathf.Clamp(climbableProgress, 0f, currentClimbable.totalLength);
        transform.position = currentClimbable.GetPoint(climbableProgress);
    }
}

public class Limb : MonoBehaviour
{
}

public class Climbable : MonoBehaviour
{
    public static List<Climbable> allClimbables = new List<Climbable>();

    /// <summary>When set, the end points come from the sprite's height at Start.</summary>
    public bool autoSet;
    public List<Vector2> points = new List<Vector2>();
    public float totalLength;

    private void Awake()
    {
        allClimbables.Add(this);
    }

    private void OnDestroy()
    {
        allClimbables.Remove(this);
    }

    private void Start()
    {
        SpriteRenderer sprite = GetComponent<SpriteRenderer>();
        if (autoSet && sprite != null)
        {
            Vector3 half = Vector3.up * (sprite.size.y * 0.5f);
            points = new List<Vector2> { transform.TransformPoint(-half), transform.TransformPoint(half) };
            autoSet = false;
        }
        CalculateTotalLength();
    }

    public void CalculateTotalLength()
    {
        totalLength = 0f;
        for (int i = 1; i < points.Count; i++)
        {
            totalLength += Vector2.Distance(points[i - 1], points[i]);
        }
    }

    /// <summary>The distance along the climbable of its point nearest to the given one; gap is how far apart they are.</summary>
    internal float GetNearestDistance(Vector2 point, out float gap)
    {
        gap = float.MaxValue;
        float best = 0f;
        float start = 0f;
        for (int i = 1; i < points.Count; i++)
        {
            Vector2 segment = points[i] - points[i - 1];
            float length = segment.magnitude;
            float t = length > 0f ? Mathf.Clamp(Vector2.Dot(point - points[i - 1], segment) / length, 0f, length) : 0f;
            float distance = Vector2.Distance(point, length > 0f ? points[i - 1] + segment * (t / length) : points[i - 1]);
            if (distance < gap)
            {
                gap = distance;
                best = start + t;
            }
            start += length;
        }
        return best;
    }

    /// <summary>The point at the given distance along the climbable from its first point.</summary>
    internal Vector2 GetPoint(float distance)
    {
        if (points.Count == 0)
        {
            return transform.position;
        }
        for (int i = 1; i < points.Count; i++)
        {
            float segment = Vector2.Distance(points[i - 1], points[i]);
            if (distance <= segment && segment > 0f)
            {
                return Vector2.Lerp(points[i - 1], points[i], distance / segment);
            }
            distance -= segment;
        }
        return points[points.Count - 1];
    }
}

public class PauseHandler : MonoBehaviour
{
    public static PauseHandler main;
    public static bool paused;

    public bool disallowPause;

    private void Awake()
    {
        main = this;
    }

    private void OnDestroy()
    {
        if (main == this)
        {
            main = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && !disallowPause)
        {
            paused = !paused;
            Time.timeScale = paused ? 0f : 1f;
        }
    }
}

public class GlobalDark : MonoBehaviour
{
    public static GlobalDark main;

    /// <summary>The tooltip shown now: a name and a description.</summary>
    public (string name, string description) tooltip;

    private void Awake()
    {
        main = this;
    }

    private void OnDestroy()
    {
        if (main == this)
        {
            main = null;
        }
    }

    /// <summary>Shows the tooltip (printed when it changes).</summary>
    public void SetTooltip((string name, string description) tooltip)
    {
        if (this.tooltip != tooltip)
        {
            Debug.Log("[Tooltip] " + tooltip.name + ": " + tooltip.description);
        }
        this.tooltip = tooltip;
    }
}
