using SyreRix.Forms.ErrorPages;
using System.Linq;
using Xunit;

namespace SyreRix.Tests
{
    public class StartTests
    {
        [Fact]
        public void EmptyDataFolder_ShowsLoadingThenNotActivated()
        {
            using var run = AppRun.Start(activated: false);
            run.WaitFor(() => run.Shown is NoSubscriptionPage);
            Assert.Contains("Circle Mobile is not activated.", run.Texts());
        }

        [Fact]
        public void Activated_ShowsTheTabsOfTheHome()
        {
            using var run = AppRun.Start();
            Assert.Equal(new[] { "Active Work", "Workload", "Profile", "Position", "About" }, run.OnMain(() => run.Tabs.Children.Select(c => c.Title).ToArray()));
        }
    }
}
