/*
 * Checks the language lookup held in the static Global._LanguageMap. SetLanguage renames each
 * control whose Name is a key, and GetText returns the mapped text or the default. The assembly
 * attribute below stops xUnit running test classes in parallel, because the map and the link
 * classes used by the other tests hold static, shared state.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirmwareUpdate.Tests
{
    public class GlobalTests
    {
        [Fact]
        public void SetLanguageRenamesTheTreeByNameAndLeavesTheRest()
        {
            Form form = new Form { Name = "frm", Text = "old" };
            Panel panel = new Panel { Name = "pnl", Text = "panel" };
            Button inner = new Button { Name = "btnOK", Text = "OK" };
            Label other = new Label { Name = "lbl", Text = "keep" };
            panel.Controls.Add(inner);
            form.Controls.Add(panel);
            form.Controls.Add(other);
            try
            {
                // Keys are control Names. The button sits inside the panel, so its rename shows
                // that SetLanguage walks nested controls.
                Global._LanguageMap = new Dictionary<string, string> { { "frm", "Update" }, { "btnOK", "Start" } };
                Global.SetLanguage(form);
                Assert.Equal("Update", form.Text);
                Assert.Equal("panel", panel.Text);
                Assert.Equal("Start", inner.Text);
                Assert.Equal("keep", other.Text);
            }
            finally
            {
                // Reset to null so that later tests start with no map.
                Global._LanguageMap = null;
                form.Dispose();
            }
        }

        [Fact]
        public void GetTextFallsBackToTheDefault()
        {
            Global._LanguageMap = null;
            Assert.Equal("default", Global.GetText("T001", "default"));
            Global._LanguageMap = new Dictionary<string, string> { { "T001", "Hint" } };
            try
            {
                Assert.Equal("Hint", Global.GetText("T001", "default"));
                Assert.Equal("default", Global.GetText("T002", "default"));
            }
            finally
            {
                Global._LanguageMap = null;
            }
        }
    }
}
