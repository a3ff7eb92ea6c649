/*
 * Pairs per-bin counts with edge values and derives the bin count and outer edges from them.
 */
namespace AlriMex.Charting;

public class BinsDescriptor {
    public int[] Counts { get; set; }

    public double[] Edges { get; set; }

    public int Bins => Counts.Length;

    /// <summary>
    /// Fails when Edges is null or empty.
    /// </summary>
    public double LowestEdge => Edges[0];

    public double HighestEdge => Edges[Edges.Length - 1];
}
