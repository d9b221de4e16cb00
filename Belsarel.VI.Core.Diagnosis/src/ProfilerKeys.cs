/*
 * Builds profiler key strings: the fixed "PREDICT" key, the task name itself per task, and a GPU
 * usage key joining task and device.
 */
namespace Belsarel.VI.Core.Diagnosis
{
    public class ProfilerKeys
    {
        public static string Predict()
        {
            return "PREDICT";
        }
        public static string TaskPredict(string taskName)
            => taskName;
        public static string CudaUsage(string taskName, string device)
        {
            return "GPU_USAGE[" + taskName + "]" + device;
        }
    }
}
