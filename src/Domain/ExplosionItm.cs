using System;

namespace calsaza.NET.Domain
{
    /// <summary>
    /// A tank explosion: who was teaching, at which station and when.
    /// </summary>
    public class ExplosionItm
    {
        public long Id { get; set; }
        public string Identifier { get; set; }
        public string StationNo { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
