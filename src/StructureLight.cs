/*
 * Creates configurable 2D lights and player activation zones as structure entities, each on a new
 * game object parented to the world grid when one exists and passed to MarkLocalObject.
 * StructureLight.Spawn reads the entity's custom properties, builds a Light2D through reflection,
 * sets its shape, radii, angles, color and falloff, then attaches a StructureLight that drives
 * on/off with an optional delay and a Perlin-noise flicker. StructureActivationZone polls the
 * local player's limb colliders each frame against a square zone, optionally filtered by
 * multiplayer team color read through reflection, and sends its output signal either to the
 * multiplayer layer or to the local signal runtime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using CUCoreLib.Helpers;
using HarmonyLib;
using UnityEngine;

namespace Custom_Structures
{
    // 2D light emitter placeable as a structure entity (itemId "structurelight"). Light2D is
    // resolved by name through reflection.
    internal sealed class StructureLight : MonoBehaviour
    {
        public const string LightObjectId = "structurelight";

        /// <summary>
        /// Cached for all lights; light2DResolved stays true after a failed lookup, so the warning
        /// is logged once and every later spawn returns early.
        /// </summary>
        private static Type light2DType;
        private static bool light2DResolved;

        private const int LightTypeFreeform = 1;
        private const int LightTypePoint = 3;

        private Behaviour light;
        /// <summary>
        /// Delegate bound to the light's intensity setter so Update can change brightness each
        /// frame without a reflection call; null when the property has no public setter.
        /// </summary>
        private Action<float> setIntensity;
        private float baseIntensity;
        private float flicker;
        private float flickerSpeed;
        private float noiseSeed;
        private float delay;
        private bool desiredOn;
        private Coroutine pending;

        public static bool IsLightEntity(string itemId)
        {
            return string.Equals((itemId ?? string.Empty).Trim(), LightObjectId, StringComparison.OrdinalIgnoreCase);
        }

        public static void Spawn(StructureEntityDef def, Vector2 pos)
        {
            if (def == null)
            {
                return;
            }
            if (!light2DResolved)
            {
                light2DResolved = true;
                light2DType = AccessTools.TypeByName("UnityEngine.Rendering.Universal.Light2D");
                if (light2DType == null)
                {
                    Debug.LogWarning("[MoreStructures] Light2D type not found; structure lights are disabled.");
                }
            }
            if (light2DType == null)
            {
                return;
            }
            System.Collections.Generic.Dictionary<string, string> props = def.CustomProperties ?? new System.Collections.Generic.Dictionary<string, string>();
            // Any mode other than "spot" and "freeform", including a missing one, builds a point
            // light.
            string mode = (StructureTriggerRuntime.Get(props, "lightType") ?? "point").ToLowerInvariant();

            GameObject host = new GameObject("MoreStructures_Light_" + mode);
            host.transform.position = pos;
            if (WorldGeneration.world != null && WorldGeneration.world.worldGrid != null)
            {
                host.transform.SetParent(WorldGeneration.world.worldGrid.transform, true);
            }
            if (mode == "spot")
            {
                // direction defaults to 180 degrees and adds the entity's rotation; the angle is
                // negated for the Euler z rotation, so direction 180 with rotation 30 gives a z
                // rotation of -210.
                float direction = Number(props, "direction", 180f) + def.Rotation;
                host.transform.rotation = Quaternion.Euler(0f, 0f, -direction);
            }
            MoreStructuresMpCompat.MarkLocalObject(host);

            Behaviour light = host.AddComponent(light2DType) as Behaviour;
            if (light == null)
            {
                return;
            }
            // Computed for every mode but used only by point and spot lights, where it also caps
            // the inner radius: innerRadius 8 with outerRadius 5 becomes 5.
            float outerRadius = Mathf.Max(0.1f, Number(props, "outerRadius", 5f));
            if (mode == "freeform")
            {
                // The freeform shape is a rectangle centred on the host; width 3 gives halfWidth
                // 1.5 and corners at plus or minus 1.5. SetShapePath is skipped without error when
                // Light2D lacks it.
                float halfWidth = Mathf.Max(0.1f, Number(props, "width", 3f)) * 0.5f;
                float halfHeight = Mathf.Max(0.1f, Number(props, "height", 3f)) * 0.5f;
                light2DType.GetMethod("SetShapePath")?.Invoke(light, new object[]
                {
                    new[]
                    {
                        new Vector3(-halfWidth, -halfHeight, 0f),
                        new Vector3(halfWidth, -halfHeight, 0f),
                        new Vector3(halfWidth, halfHeight, 0f),
                        new Vector3(-halfWidth, halfHeight, 0f)
                    }
                });
                SetMember(light, "shapeLightFalloffSize", Mathf.Max(0f, Number(props, "falloffSize", 1f)));
                SetLightType(light, LightTypeFreeform);
            }
            else
            {
                // Spot lights are point lights with clamped outer and inner angles (defaults 60
                // and 30); a plain point light uses 360 for both.
                SetLightType(light, LightTypePoint);
                SetMember(light, "pointLightOuterRadius", outerRadius);
                SetMember(light, "pointLightInnerRadius", Mathf.Clamp(Number(props, "innerRadius", 0f), 0f, outerRadius));
                bool spot = mode == "spot";
                SetMember(light, "pointLightOuterAngle", spot ? Mathf.Clamp(Number(props, "outerAngle", 60f), 0f, 360f) : 360f);
                SetMember(light, "pointLightInnerAngle", spot ? Mathf.Clamp(Number(props, "innerAngle", 30f), 0f, 360f) : 360f);
            }

            SetMember(light, "color", ParseColor(StructureTriggerRuntime.Get(props, "color")));
            SetMember(light, "falloffIntensity", Mathf.Clamp01(Number(props, "falloff", 0.5f)));

            StructureLight component = host.AddComponent<StructureLight>();
            component.light = light;
            component.baseIntensity = Mathf.Max(0f, Number(props, "intensity", 1f));
            // Flicker is active only when "flicker" is "on" in any case; otherwise flicker is zero
            // and Update leaves intensity alone. Each light gets its own noise seed so neighbours
            // do not flicker in step.
            bool flickers = string.Equals(StructureTriggerRuntime.Get(props, "flicker"), "on", StringComparison.OrdinalIgnoreCase);
            component.flicker = flickers ? Mathf.Clamp01(Number(props, "flickerAmount", 0.5f)) : 0f;
            component.flickerSpeed = Mathf.Max(0.1f, Number(props, "flickerSpeed", 8f));
            component.noiseSeed = UnityEngine.Random.Range(0f, 1000f);
            component.delay = Mathf.Max(0f, Number(props, "delay", 0f));
            MethodInfo intensitySetter = light2DType.GetProperty("intensity")?.GetSetMethod();
            if (intensitySetter != null)
            {
                component.setIntensity = (Action<float>)Delegate.CreateDelegate(typeof(Action<float>), light, intensitySetter);
            }
            // Applied once here so lights without flicker still shine at the configured intensity.
            component.setIntensity?.Invoke(component.baseIntensity);

            // Lights start on unless startState is "off"; this initial state ignores the delay,
            // which only affects later SetOn calls.
            component.desiredOn = !string.Equals(StructureTriggerRuntime.Get(props, "startState"), "off", StringComparison.OrdinalIgnoreCase);
            light.enabled = component.desiredOn;

            // Also wire up to use structure triggers
            StructureSignalRuntime.TryAttachNode(host, props, LightObjectId);
        }

        // Toggles, honoring the configured 'delay'.
        public bool Toggle()
        {
            SetOn(!desiredOn);
            return desiredOn;
        }

        public void SetOn(bool on)
        {
            desiredOn = on;
            // Cancelling the pending change means only the latest request is applied: two toggles
            // within the delay leave the light in the state it had before them.
            if (pending != null)
            {
                StopCoroutine(pending);
            }
            pending = null;
            if (delay <= 0f)
            {
                light.enabled = on;
            }
            else
            {
                pending = StartCoroutine(ApplyAfterDelay(on));
            }
        }

        private IEnumerator ApplyAfterDelay(bool on)
        {
            yield return new WaitForSeconds(delay);
            pending = null;
            if (light != null)
            {
                light.enabled = on;
            }
        }

        private void Update()
        {
            if (flicker <= 0f || setIntensity == null || light == null || !light.enabled)
            {
                return;
            }
            // Perlin noise along time gives a smooth dip of roughly 0..1; with intensity 1 and
            // flickerAmount 0.5, a dip of 0.4 gives 0.8.
            float dip = Mathf.PerlinNoise(noiseSeed, Time.time * flickerSpeed);
            setIntensity.Invoke(baseIntensity * (1f - flicker * dip));
        }

        private static float Number(System.Collections.Generic.Dictionary<string, string> props, string key, float fallback)
        {
            return MoveTrigger.ParseFloat(StructureTriggerRuntime.Get(props, key), fallback);
        }

        private static Color ParseColor(string raw)
        {
            // Accepts six hex digits with an optional '#': "#FF8000" gives red 255, green 128,
            // blue 0, fully opaque. Three- or eight-digit values fall back to white.
            string hex = (raw ?? string.Empty).Trim().TrimStart('#');
            if (hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            {
                return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
            }
            return Color.white;
        }

        private static void SetLightType(Behaviour light, int lightType)
        {
            PropertyInfo property = light2DType.GetProperty("lightType");
            if (property != null && property.CanWrite)
            {
                // lightType is an enum, so the integer is converted to that enum type before
                // assignment; nothing happens when the property is missing or read-only.
                property.SetValue(light, Enum.ToObject(property.PropertyType, lightType), null);
            }
        }

        private static void SetMember(Behaviour light, string name, object value)
        {
            PropertyInfo property = light2DType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            // Sets only a public writable property whose type equals the boxed value's type
            // exactly, so a float passed for an int property is skipped rather than converted.
            if (property != null && property.CanWrite && property.GetSetMethod() != null && property.PropertyType == value.GetType())
            {
                property.SetValue(light, value, null);
            }
        }
    }

    // Trigger volume: the local player walking into it fires the output signal.
    // teamColor limits who can activate it: only players whose team color matches (or, in
    // blacklist mode, only those whose color does not); offline, or when the own color is
    // unavailable, anyone triggers it.
    internal sealed class StructureActivationZone : MonoBehaviour
    {
        public const string ZoneObjectId = "activationzone";

        private string output;
        private bool onceOnly;
        private bool activateOnLeave;
        /// <summary>
        /// inside holds the last polled state so Update reacts only to enter and leave transitions;
        /// used stops all polling once a once-only zone has fired.
        /// </summary>
        private bool used;
        private bool inside;
        private Bounds zone;
        private int instanceId;
        private int rangeWidth;
        private int rangeHeight;
        /// <summary>
        /// Upper-case six-digit hex entries; stays null when no teamColor entry is valid, which
        /// disables the team filter.
        /// </summary>
        private HashSet<string> teamColors;
        private bool teamBlacklist;

        public static bool IsZoneEntity(string itemId)
        {
            return string.Equals((itemId ?? string.Empty).Trim(), ZoneObjectId, StringComparison.OrdinalIgnoreCase);
        }

        public static void Spawn(int instanceId, StructureEntityDef def, Vector2 pos)
        {
            if (def == null)
            {
                return;
            }
            string output = StructureTriggerRuntime.Get(def.CustomProperties, "output");
            if (output == null)
            {
                return;
            }
            GameObject host = new GameObject("MoreStructures_ActivationZone");
            host.transform.position = pos;
            if (WorldGeneration.world != null && WorldGeneration.world.worldGrid != null)
            {
                host.transform.SetParent(WorldGeneration.world.worldGrid.transform, true);
            }
            MoreStructuresMpCompat.MarkLocalObject(host);
            StructureActivationZone component = host.AddComponent<StructureActivationZone>();
            component.output = output;
            // Recognised options are "once" and "leave", in any case and separated by commas,
            // spaces or ';'; other words are ignored.
            foreach (string option in (StructureTriggerRuntime.Get(def.CustomProperties, "options") ?? string.Empty).Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(option, "once", StringComparison.OrdinalIgnoreCase))
                {
                    component.onceOnly = true;
                }
                else if (string.Equals(option, "leave", StringComparison.OrdinalIgnoreCase))
                {
                    component.activateOnLeave = true;
                }
            }
            string teamProp = StructureTriggerRuntime.Get(def.CustomProperties, "teamColor");
            if (teamProp != null)
            {
                foreach (string raw in teamProp.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // '#' is dropped and letters upper-cased to match the X2 formatting of
                    // LocalTeamHex; eight-digit entries lose their last two digits, and any other
                    // length is ignored.
                    string hex = raw.Trim().TrimStart('#').ToUpperInvariant();
                    if (hex.Length == 8)
                    {
                        hex = hex.Substring(0, 6); // strip alpha
                    }
                    if (hex.Length == 6)
                    {
                        (component.teamColors ?? (component.teamColors = new HashSet<string>())).Add(hex);
                    }
                }
                component.teamBlacklist = string.Equals(StructureTriggerRuntime.Get(def.CustomProperties, "teamMode"), "blacklist", StringComparison.OrdinalIgnoreCase);
            }
            // The zone is a square with side |Scale|, at least 0.1, centred on the spawn point;
            // its depth is float.MaxValue so the 3D Intersects test never fails on z.
            float size = Mathf.Max(0.1f, Mathf.Abs(def.Scale));
            component.zone = new Bounds(pos, new Vector3(size, size, float.MaxValue));
            component.instanceId = instanceId;
            StructureTriggerRuntime.TryGetInstanceSize(instanceId, out component.rangeWidth, out component.rangeHeight);
        }

        private void Update()
        {
            if (used)
            {
                return;
            }
            // Work happens only on a change of state. Entering always emits; leaving emits too
            // when "leave" is set and then marks a once-only zone used. With "once" alone, Emit
            // marks it used on the first entry; with "once,leave" it emits on entry and on
            // leaving, then stops.
            bool now = LocalPlayerInside();
            if (now == inside)
            {
                return;
            }
            inside = now;
            if (inside)
            {
                Emit();
                return;
            }
            if (activateOnLeave)
            {
                Emit();
            }
            if (onceOnly)
            {
                used = true;
            }
        }

        private bool LocalPlayerInside()
        {
            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body == null || body.limbs == null || !LocalTeamAllowed())
            {
                return false;
            }
            Vector2 delta = (Vector2)body.transform.position - (Vector2)zone.center;
            // Cheap distance check before looking at colliders: a zone of side 2 has extents 1, so
            // a player farther than 5 units from its centre is rejected.
            float reach = Mathf.Max(zone.extents.x, zone.extents.y) + 4f;
            if (delta.sqrMagnitude > reach * reach)
            {
                return false;
            }
            foreach (Limb limb in body.limbs)
            {
                if (limb == null)
                {
                    continue;
                }
                Collider2D collider = limb.GetComponent<Collider2D>();
                if (collider != null && collider.isActiveAndEnabled && collider.bounds.Intersects(zone))
                {
                    return true;
                }
            }
            return false;
        }

        private bool LocalTeamAllowed()
        {
            if (teamColors == null || !MoreStructuresMpCompat.IsNetworkRunning)
            {
                return true; // no team filter, or offline: no team to compare against
            }
            string color = LocalTeamHex();
            if (color == null)
            {
                return true;
            }
            // Whitelist mode allows listed colors; blacklist mode inverts the test, allowing every
            // color that is not listed.
            return teamColors.Contains(color) != teamBlacklist;
        }

        private static System.Reflection.FieldInfo localPlayerField;
        private static System.Reflection.FieldInfo playerColorField;
        private static bool teamReflectionResolved;

        // Own player's team color as a hex string (alpha dropped); null when unavailable.
        private static string LocalTeamHex()
        {
            // Player type and fields are looked up once for all zones; if any lookup fails the
            // fields stay null and the method returns null, which lets everyone through.
            if (!teamReflectionResolved)
            {
                teamReflectionResolved = true;
                Type playerType = CUCoreLib.Networking.MultiplayerApi.ResolveKrokMpType("ScavPlayer");
                localPlayerField = playerType?.GetField("LocalPlayer", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                playerColorField = playerType?.GetField("playerColor", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            }
            object player = localPlayerField?.GetValue(null);
            object color = player == null ? null : playerColorField?.GetValue(player);
            if (color == null)
            {
                return null;
            }
            Type colorType = color.GetType();
            // Reads byte fields r, g and b; a channel that is missing or not a byte counts as 0,
            // and r 255, g 0, b 16 gives "FF0010".
            byte Channel(string name)
            {
                object value = colorType.GetField(name)?.GetValue(color);
                return value is byte channel ? channel : (byte)0;
            }
            return Channel("r").ToString("X2") + Channel("g").ToString("X2") + Channel("b").ToString("X2");
        }

        private void Emit()
        {
            if (onceOnly && !activateOnLeave)
            {
                used = true;
            }
            Vector2 center = transform.position;
            // When the multiplayer layer reports it handled the normalized signal, the local emit
            // is skipped; otherwise the raw output is emitted locally with the instance id and its
            // size.
            if (MoreStructuresMpCompat.TryHandleRemoteSignal(StructureTriggerRuntime.Normalize(output), center, rangeWidth, rangeHeight))
            {
                return;
            }
            StructureSignalRuntime.EmitTriggerOutput(output, instanceId, center, rangeWidth, rangeHeight);
        }
    }
}
