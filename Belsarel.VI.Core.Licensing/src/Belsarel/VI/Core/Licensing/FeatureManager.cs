/*
 * Keeps one static feature-flag table set by Initialize; until then every check reports false.
 */
using System.Collections.Generic;

namespace Belsarel.VI.Core.Licensing
{
    public static class FeatureManager
    {
        private static IDictionary<string, bool> Features;

        public static void Initialize(IDictionary<string, bool> features)
        {
            Features = features;
        }

        public static bool IsEnabled(string featureKey)
        {
            bool f = false;
            // Missing keys count as disabled, as does a key mapped to false.
            return (Features?.TryGetValue(featureKey, out f) ?? false) && f;
        }
    }
}
