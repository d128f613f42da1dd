/*
 * Tests how DownloadsStore adds and removes session ids in its selection.
 */
using VelroTec.Core.Dash;
using VelroTec.Core.Database;

public class SelectionTests
{
    [Fact]
    public void ToggleSelectAllSelectsTheMissingThenClearsThemAll()
    {
        var store = new DownloadsStore(new SessionDatabase(Directory.CreateTempSubdirectory().FullName));
        store.ToggleSelection("a#1");
        store.ToggleSelection("b#9");

        // Only a#2 is missing, so it is appended after the ids already selected; the second call
        // then clears both.
        store.ToggleSelectAll(["a#1", "a#2"]);
        Assert.Equal(["a#1", "b#9", "a#2"], store.SelectedSessionIds);

        store.ToggleSelectAll(["a#1", "a#2"]);
        Assert.Equal(["b#9"], store.SelectedSessionIds);
    }
}
