namespace Belsarel.VI.Core.Diagnosis
{
    public class MemoryMetrics
    {
        public double Total { get; set; }
        public double Used { get; set; }
        public double Free { get; set; }
    }
}
