// Stand-in for the game's companions: a follower that keeps close to its owner player.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CompanionController : BraveBehaviour
{
    public float FollowDistance = 1.5f;
    public float MoveSpeed = 6f;
    private PlayerController m_owner;

    public PlayerController CompanionOwner { get { return m_owner; } }

    public void Initialize(PlayerController owner) { m_owner = owner; }

    /// <summary>Moves toward the owner until within FollowDistance; reads the owner, so it needs one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Vector2 toOwner = m_owner.CenterPosition - (Vector2)transform.position;
        if (toOwner.magnitude <= FollowDistance) return;
        Vector2 step = toOwner.normalized * Mathf.Min(MoveSpeed * BraveTime.DeltaTime, toOwner.magnitude - FollowDistance);
        transform.position = transform.position + new Vector3(step.x, step.y, 0f);
    }
}
