namespace BriteDor.Core.Drive;

/// <summary>0→1 fault edge detector (start of fault). 1→0 does not count.</summary>
public sealed class FaultEdgeDetector
{
    public bool Active { get; private set; }

    /// <summary>Updates state; true — this tick is a rising edge (newly occurred fault).</summary>
    public bool Update(bool faultActive)
    {
        // Only a false-to-true transition reports true; a fault that stays active reports true
        // once.
        bool edge = faultActive && !Active;
        Active = faultActive;
        return edge;
    }
}
