/*
 * Checks the settings editor's view of the kiosk settings (category, read-only flags and reader
 * choices) and that SaveTagsLocally follows FullTagSync.
 */
using ValviVik.ATR.Hardware;
using Xunit;

namespace RFIDKioskMachine.Tests
{
    public class SettingsTests : KioskTest
    {
        [Fact]
        public void TheSettingsEditorSeesTheKioskSettings()
        {
            var editor = (IProvideSettingsChoices)KioskSettings;

            Assert.Equal("Kiosk Settings", editor.GetCategory("FullTagSync"));
            // The lowercase name is expected to find the read-only TagReader setting.
            Assert.True(editor.IsReadOnly("tagreader"));
            Assert.False(editor.IsReadOnly("FullTagSync"));
            Assert.Contains(editor.GetChoices("TagReader"), c => (string)c.Value == (string)KioskSettings["TagReader"]);

            KioskSettings["FullTagSync"] = true;
            Assert.True(Machine.SaveTagsLocally);
        }
    }
}
