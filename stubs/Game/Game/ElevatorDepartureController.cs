// Stand-in for the game's departure elevator: in the foyer and in a floor's exit room, using it takes the players to the next floor.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ElevatorDepartureController : BraveBehaviour, IPlayerInteractable
{
    private bool m_departed;

    /// <summary>An elevator standing at the position, part of the floor that holds it.</summary>
    public static ElevatorDepartureController Create(Transform floor, Vector2 position)
    {
        GameObject go = new GameObject("ElevatorDeparture");
        go.transform.SetParent(floor, false);
        go.transform.position = new Vector3(position.x, position.y, 0f);
        return go.AddComponent<ElevatorDepartureController>();
    }

    public float GetDistanceToPoint(Vector2 point) { return m_departed ? float.MaxValue : Vector2.Distance(transform.position.XY(), point); }

    /// <summary>Departs once: the next floor of the run is loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(PlayerController player)
    {
        if (m_departed || GameManager.Instance.IsLoadingLevel) return;
        m_departed = true;
        GameManager.Instance.LoadNextLevel();
    }
}
