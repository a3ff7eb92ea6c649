/*
 * Hands out thread-safe, increasing generation numbers, starting from one.
 */
namespace AlriMex.R.Interactive;

internal static class RSessionGenerations
{
    private static long last;

    internal static long Next() => Interlocked.Increment(ref last);
}
