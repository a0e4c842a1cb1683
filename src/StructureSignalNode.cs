/*
 * StructureSignalConfig holds parsed settings that ApplyConfig copies into a StructureSignalNode
 * component, which sends and receives signals by id through StructureSignalRuntime. A node is
 * registered as a listener for its id only while it is configured, active and enabled, and has
 * both an id and an action name. OnEnable, OnDisable, OnDestroy and ApplyConfig keep that
 * registration in step. The activate-once flags limit emitting and acting to one time each, until
 * the next ApplyConfig.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Custom_Structures;

internal sealed class StructureSignalConfig
{
    public string Id;
    public string ActionName;
    public bool EmitOnUse;
    public bool EmitActivateOnce;
    public bool ActionActivateOnce;
    /// <summary>
    /// Keys are compared ignoring case.
    /// </summary>
    public Dictionary<string, string> RawProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

internal sealed class StructureSignalContext
{
    public StructureSignalNode SourceNode;
    public GameObject SourceObject;
    public Vector2? SourcePosition;
    public string SignalId;
    public bool UseExplicitRange;
    public float ExplicitRangeX;
    public float ExplicitRangeY;
    public int PlacementInstanceId;
}

internal class StructureSignalNode : MonoBehaviour
{
    private string id;
    private string actionName;
    private bool emitOnUse;
    private bool emitActivateOnce;
    private bool actionActivateOnce;
    /// <summary>
    /// Latches for the activate-once options; ApplyConfig resets both.
    /// </summary>
    private bool hasEmitted;
    private bool hasActionActivated;
    private readonly Dictionary<string, string> rawProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private bool hasConfig;
    private bool listenersRegistered;

    public string Id => id;
    public string ActionName => actionName;

    private void OnEnable()
    {
        RegisterListenersIfNeeded();
    }

    private void OnDisable()
    {
        UnregisterListenersIfNeeded();
    }

    private void OnDestroy()
    {
        UnregisterListenersIfNeeded();
    }

    public void ApplyConfig(StructureSignalConfig config)
    {
        // Unregistration must use the old id before it is replaced, because UnregisterListener is
        // called with the current id.
        UnregisterListenersIfNeeded();

        id = config.Id ?? string.Empty;
        rawProperties.Clear();
        if (config.RawProperties != null)
        {
            foreach (var property in config.RawProperties)
            {
                // Blank keys or values are dropped and the rest are trimmed. Because keys ignore
                // case, "Speed" and "speed " become one entry, and the later one wins.
                if (string.IsNullOrWhiteSpace(property.Key) || string.IsNullOrWhiteSpace(property.Value))
                    continue;

                rawProperties[property.Key.Trim()] = property.Value.Trim();
            }
        }
        actionName = config.ActionName ?? string.Empty;
        emitOnUse = config.EmitOnUse;
        emitActivateOnce = config.EmitActivateOnce;
        actionActivateOnce = config.ActionActivateOnce;
        hasConfig = true;
        hasEmitted = false;
        hasActionActivated = false;

        RegisterListenersIfNeeded();
    }

    public bool TryGetProperty(string key, out string value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(key))
            return false;

        // The lookup also trims and ignores case, so " SPEED" finds a stored "speed".
        return rawProperties.TryGetValue(key.Trim(), out value);
    }

    public void EmitFromUse()
    {
        if (!emitOnUse || string.IsNullOrWhiteSpace(id))
            return;

        if (emitActivateOnce && hasEmitted)
            return;

        StructureSignalRuntime.EmitSignal(id, this);

        if (emitActivateOnce)
            hasEmitted = true;
    }

    public void ReceiveSignal(StructureSignalContext context)
    {
        if (context == null)
            return;

        // A node never reacts to a signal it emitted itself.
        if (context.SourceNode == this)
            return;

        if (actionActivateOnce && hasActionActivated)
            return;

        if (!string.IsNullOrWhiteSpace(actionName))
            StructureSignalRuntime.ExecuteBoundAction(this, actionName, context);

        // The latch is set even when no action name is configured.
        if (actionActivateOnce)
            hasActionActivated = true;
    }

    private void RegisterListenersIfNeeded()
    {
        // Needs a config, no existing registration and an active, enabled component.
        if (!hasConfig || listenersRegistered || !isActiveAndEnabled)
            return;

        if (string.IsNullOrWhiteSpace(actionName) || string.IsNullOrWhiteSpace(id))
            return;

        StructureSignalRuntime.RegisterListener(this, id);
        listenersRegistered = true;
    }

    private void UnregisterListenersIfNeeded()
    {
        if (!listenersRegistered)
            return;

        StructureSignalRuntime.UnregisterListener(this, id);
        listenersRegistered = false;
    }
}
