using System;

namespace calsaza.NET.Domain
{
    /// <summary>
    /// A spoiled batch: who was teaching, at which station and when.
    /// </summary>
    public class BatchFailItm
    {
        public long Id { get; set; }
        public string Identifier { get; set; }
        public string StationNo { get; set; }
        public DateTime? Timestamp { get; set; }
    }
}
