// Stand-in for BepInEx 5's BaseUnityPlugin (BepInEx): a MonoBehaviour whose Logger is a log source
// named after the plugin's [BepInPlugin] name.
using System;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata?.Name ?? GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }
}
