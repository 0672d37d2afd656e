using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace RenviDex.Tests {
    public class BoundsTests {
        [Fact]
        public void ClosingSavesTheBoundsAndTheNextStartRestoresThemOnTheScreen() {
            string profile = Ui.NewFolder();
            string saved = Path.Combine(profile, "window.txt");
            try {
                using (var ui = new Ui(profile: profile)) ui.Window.Bounds = new Rectangle(100, 80, 900, 600);
                Assert.Equal(new[] { "100", "80", "900", "600", "normal" }, File.ReadAllLines(saved));
                using (var ui = new Ui(profile: profile)) Assert.Equal(new Rectangle(100, 80, 900, 600), ui.Window.Bounds);
                File.WriteAllLines(saved, new[] { "-50", "10", "50000", "300", "normal" });
                using (var ui = new Ui(profile: profile)) {
                    Rectangle screen = Screen.FromControl(ui.Window).WorkingArea;
                    Assert.Equal(new Rectangle(screen.Left, 10, screen.Width, 480), ui.Window.Bounds);
                }
            } finally {
                Directory.Delete(profile, true);
            }
        }
    }
}
