// Stand-in for the game's behaviour base classes: BraveBehaviour exposes the sibling components every game object reaches for; GameActor is what players and enemies share.
using UnityEngine;

public class BraveBehaviour : MonoBehaviour
{
    public tk2dBaseSprite sprite { get { return GetComponent<tk2dBaseSprite>(); } }
    public SpeculativeRigidbody specRigidbody { get { return GetComponent<SpeculativeRigidbody>(); } }
    public HealthHaver healthHaver { get { return GetComponent<HealthHaver>(); } }
    public AIActor aiActor { get { return GetComponent<AIActor>(); } }
    public BehaviorSpeculator behaviorSpeculator { get { return GetComponent<BehaviorSpeculator>(); } }
    public AIBulletBank bulletBank { get { return GetComponent<AIBulletBank>(); } }
}

/// <summary>What players and enemies share: a room they stand in and where their body's centre is.</summary>
public class GameActor : BraveBehaviour
{
    public Vector2 CenterPosition
    {
        get { SpeculativeRigidbody body = specRigidbody; return body != null ? body.UnitCenter : transform.position.XY(); }
    }
}
