using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities {

/// <summary>
/// Access to the neighbouring cities across the four edges, and to terrain locked to this city.
/// </summary>
public interface INeighbourProvider {
    /// <summary>
    /// The summary of the neighbour across one edge.
    /// </summary>
    NeighbourSummary GetSlot(Edge edge);
    /// <summary>The offer across one neighbour link — the cost to join onto that neighbour, <see cref="ConnectionOffer.Allowed"/> false on a cut link.</summary>
    ConnectionOffer GetConnectionOffer(Edge edge, ConnectionType type);
    /// <summary>Whether the link at border position <paramref name="position"/> is still live.</summary>
    bool IsConnectionLive(Edge edge, ConnectionType type, int position);
    /// <summary>
    /// Whether this tile's terrain is locked.
    /// </summary>
    bool IsTerrainLocked(int x, int y);
    /// <summary>
    /// Snapshots are only queued here and applied together by ApplyQueuedSnapshots.
    /// </summary>
    void QueueNeighbourSnapshot(Edge edge, object snapshot);
    void ApplyQueuedSnapshots();
    void AdvanceMonth(int nationalTrend, IRandom rng);
}

}
