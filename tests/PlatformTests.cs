using ApplicationUpdater.Shared.Helpers;
using Xunit;

namespace ApplicationUpdater.Tests
{
    public class PlatformTests
    {
        [Fact]
        public async Task ThisMachineIsLinuxAndNotAppleSilicon()
        {
            Assert.Equal(Platforms.Linux, PlatformHelper.GetCurrentPlatform());
            Assert.False(await PlatformHelper.IsAppleSilicon());
        }
    }
}
