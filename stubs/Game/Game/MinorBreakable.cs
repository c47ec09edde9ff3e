// Stand-in for the game's small props (pots, barrels): they stand on one cell and break at one hit or a player's touch.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MinorBreakable : BraveBehaviour
{
    public bool IsBroken;

    /// <summary>A pot standing on the cell at the position, under the parent.</summary>
    public static MinorBreakable Spawn(Vector2 position, Transform parent)
    {
        GameObject go = new GameObject("Pot");
        go.transform.SetParent(parent, false);
        go.transform.position = new Vector3(position.x, position.y, position.y);
        tk2dSprite.AddComponent(go, StandInArt.Collection("BreakableCollection"), 0);
        return go.AddComponent<MinorBreakable>();
    }

    /// <summary>Whether the box touches the cell-sized footprint the prop stands on.</summary>
    public bool Overlaps(Vector2 min, Vector2 max)
    {
        Vector2 at = transform.position.XY();
        return !IsBroken && at.x < max.x && at.x + 1f > min.x && at.y < max.y && at.y + 1f > min.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break()
    {
        if (IsBroken) return;
        IsBroken = true;
        Destroy(gameObject);
    }
}
