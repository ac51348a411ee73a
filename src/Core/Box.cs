/*
 * A box held only as its Min and Max corners, with Center as their midpoint and Size as Max minus
 * Min, computed on every read.
 */
namespace ShieldGolf.Core
{
    /// <summary>
    /// A plain volume by its corners.
    /// </summary>
    public struct Box
    {
        public V3 Min;
        public V3 Max;

        public Box(V3 min, V3 max)
        {
            this.Min = min;
            this.Max = max;
        }

        public V3 Center
        {
            get { return (Min + Max) * 0.5f; }
        }

        public V3 Size
        {
            get { return Max - Min; }
        }
    }
}
