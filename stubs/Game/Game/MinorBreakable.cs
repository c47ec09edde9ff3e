// Stand-in for the game's small props (pots, barrels): they break at one hit.
using System.Runtime.CompilerServices;

public class MinorBreakable : BraveBehaviour
{
    public bool IsBroken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break()
    {
        if (IsBroken) return;
        IsBroken = true;
        Destroy(gameObject);
    }
}
