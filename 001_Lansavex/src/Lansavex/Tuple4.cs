namespace Lansavex
{
    /// <summary>
    /// Four values whose items can be set after creation
    /// </summary>
    internal class Tuple4<T1, T2, T3, T4>
    {
        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }
        public T3 Item3 { get; set; }
        public T4 Item4 { get; set; }
    }
}
