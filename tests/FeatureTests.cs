/*
 * Turns off parallel test runs for the whole assembly, so tests that change static or process-wide
 * state never overlap. It also checks that FeatureCode.IsEnabled follows the dictionary given to
 * FeatureManager.Initialize.
 */
using System.Collections.Generic;
using Belsarel.VI.Core.Licensing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public class FeatureTests
    {
        [Fact]
        public void FeatureCodeIsEnabledReadsTheInitializedFeatures()
        {
            FeatureManager.Initialize(new Dictionary<string, bool> { { "AiF", true } });

            Assert.True(FeatureCode.AiF.IsEnabled());
            // FS is absent from the dictionary, so it reads as disabled.
            Assert.False(FeatureCode.FS.IsEnabled());
        }
    }
}
