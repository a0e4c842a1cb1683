/*
 * Contract for trigger behaviours tied to a StructureTriggerNode, configured from string key-value
 * properties and driven by named input signals.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Custom_Structures
{
    internal interface IStructureTrigger
    {
        void Configure(StructureTriggerNode node, Dictionary<string, string> props);
        IEnumerable<string> InputIds { get; }
        void Initialize(StructureTriggerNode node);
        /// <summary>
        /// The level argument carries the boolean state of the signal named by signalId.
        /// </summary>
        void OnInput(StructureTriggerNode node, string signalId, bool level);
    }
}
