using System.Collections.Generic;

namespace Shared.Models
{
    /// <summary>
    /// Time zone from timezones.json
    /// </summary>
    public class TZ
    {
        public string Value { get; set; }
        public string Abbr { get; set; }
        public double Offset { get; set; }
        public string IsDST { get; set; }
        public string Text { get; set; }
        public List<string> UTC { get; set; }

        public override string ToString() => Text;
    }
}
