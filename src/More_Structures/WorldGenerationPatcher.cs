/*
 * Exposes the Custom_Structures world generation patcher under the More_Structures namespace,
 * adding no members.
 */
using System.Linq.Expressions;
using System.Runtime.Serialization.Json;
using UnityEngine;
using Custom_Structures;
using CUCoreLib;

namespace More_Structures
{
    internal class WorldGenerationPatcher : Custom_Structures.WorldGenerationPatcher
	{
    }
}
