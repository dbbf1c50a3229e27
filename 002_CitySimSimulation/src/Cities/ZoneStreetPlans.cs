namespace CitySim.Simulation.Cities {

/// <summary>The quote and outcome grid of a <see cref="ZoneStreetsCommand"/>.</summary>
public sealed class ZoneStreetsPlan {
    /// <summary>
    /// The laid bounds may be smaller than the drag after clipping to whole blocks.
    /// </summary>
    public int X0, Y0, X1, Y1; // the laid grid's bounds
    /// <summary>
    /// Null when Plan refused before laying; CellAt takes map coordinates inside the laid bounds.
    /// </summary>
    public BlockCell[] Cells; // one per cell of the laid grid, reading what was done to each
    public int DragX0, DragY0, DragX1, DragY1; // the rectangle the drag was made with
    public int BlocksX, BlocksY; // whole blocks along each axis

    public int Preset; // the block preset
    public int Period; // Preset + 1: the block interval
    public int PhaseX, PhaseY; // the tile phase of the vertical / horizontal lines
    public bool PhaseXFromRoad, PhaseYFromRoad; // the phase was taken from a road already across the band

    public long ZoneCost, StreetCost, PipeCost;
    public int ZoneTiles, SteepTiles;       // tiles zoned / reported steep instead
    public int StreetTiles, KeptStreetTiles; // laid / already a road
    public int Gaps; // line tiles whose ground could not be built on
    public int PipeTiles;                    // pipes laid, subway crossings included
    public string? GapWhy;

    /// <summary>
    /// Stays false on any early refusal.
    /// </summary>
    public bool Ok;
    public string? Why;

    public int Width => X1 - X0 + 1;
    public int Height => Y1 - Y0 + 1;
    public BlockCell CellAt(int x, int y) => Cells[(y - Y0) * Width + (x - X0)];
    public long Total => ZoneCost + StreetCost + PipeCost;
    /// <summary>
    /// Kept streets and zones don't count, so a drag over finished ground does nothing and Apply
    /// refuses it.
    /// </summary>
    public bool NothingToDo => ZoneTiles == 0 && StreetTiles == 0 && PipeTiles == 0;
}

/// <summary>Where one tile of a <see cref="ZoneStreetsPlan"/> ended up.</summary>
public enum BlockCell : byte {
    /// <summary>
    /// The array default, so untouched cells read as this, including block interiors when no zone
    /// is laid.
    /// </summary>
    Nothing,    // outside the laid grid, or off the city
    Zone,       // zoned
    ZoneSteep,  // too steep to zone
    ZoneKept,   // already carried a zone
    Street,     // paved by the grid
    StreetKept, // a road was already there
    Gap,        // no road could be laid here
}

}
