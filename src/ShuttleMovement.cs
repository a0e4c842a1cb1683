/*
 * Each frame, moves the object toward Origin, or toward Origin plus Offset in x and y when
 * IsOffset is set, at Speed units per second without overshooting the target.
 */
using UnityEngine;

namespace Custom_Structures;

internal sealed class ShuttleMovement : MonoBehaviour
{
    public Vector3 Origin;
    public Vector2 Offset;
    public float Speed;
    public bool Retrigger;
    public bool IsOffset;

    private void Update()
    {
        // Remote multiplayer clients leave BuildingEntity-backed movers to the host.
        if (MoreStructuresMpCompat.IsRemoteClient && GetComponent<BuildingEntity>() != null)
            return;

        Vector3 target = Origin + (IsOffset ? new Vector3(Offset.x, Offset.y, 0f) : Vector3.zero);
        transform.position = Vector3.MoveTowards(transform.position, target, Speed * Time.deltaTime);
    }
}
