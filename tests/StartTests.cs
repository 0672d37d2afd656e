/*
 * Checks where the window starts: with no argument it opens the origin root with the notice
 * hidden, and a callback link moves under Origin with next=%2f appended.
 */
using Xunit;

namespace RenviDex.Tests {
    public class StartTests {
        [Fact]
        public void OpensTheAppOrTheLinkGivenAtStart() {
            using (var ui = new Ui()) {
                Assert.Equal(Ui.Origin + "/", ui.Core.Source);
                Assert.False(ui.Notice.Visible);
            }
            using (var ui = new Ui("renvidex://auth/callback?code=abc")) {
                Assert.Equal(Ui.Origin + "/auth/callback?code=abc&next=%2f", ui.Core.Source);
            }
        }
    }
}
