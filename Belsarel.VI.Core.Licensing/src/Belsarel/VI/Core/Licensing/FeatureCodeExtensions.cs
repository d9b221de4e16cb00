/*
 * Turns a feature code into its name string and asks the shared feature table whether it is
 * enabled.
 */
namespace Belsarel.VI.Core.Licensing
{
    public static class FeatureCodeExtensions
    {
        private static string ToKey(this FeatureCode code)
        {
            return code.ToString();
        }

        public static bool IsEnabled(this FeatureCode code)
        {
            return FeatureManager.IsEnabled(ToKey(code));
        }
    }
}
