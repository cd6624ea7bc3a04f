namespace Alnonex.Taldetro.ImageProcessing
{
    /// <summary>
    /// A tile (section) of a projection profile: [Start, End) and its center.
    /// </summary>
    public class ProjectionTileSize
    {
        public int Start { get; set; }

        public int End { get; set; }

        public int Center { get; set; }
    }

    /// <summary>
    /// A tile of the moving profile [MovingStart, MovingEnd) searched in the still profile at the start positions
    /// StillShiftStart..StillShiftEnd (still profile coordinates, margins included). The match sets ResultShift
    /// (MarginLeft/Top + MovingStart - best start position, i.e. the negative displacement of the still content, or
    /// ThumbnailProjection.InvalidValue when the tile cannot be placed) and ResultConfidence (correlation 0..1).
    /// </summary>
    public class ProjectionTileData
    {
        public int StillTileCenter { get; set; }

        public int StillShiftStart { get; set; }

        public int StillShiftEnd { get; set; }

        public int MovingStart { get; set; }

        public int MovingEnd { get; set; }

        public int InitialShift { get; set; }

        public int ResultShift { get; set; }

        public double ResultConfidence { get; set; }
    }
}
