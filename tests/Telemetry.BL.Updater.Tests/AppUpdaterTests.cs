/*
 * xUnit tests that drive AppUpdater against the stub service and temp folders set up by
 * ServiceTestBase. They check what each updater step must give: the version check, update with
 * backup, fallback on a failed download or a bad archive, restore, run and cleanup. Versions are
 * compared by reading the App.exe.config text in the app and backup folders.
 */
using System.IO;
using Xunit;

namespace Telemetry.BL.Updater.Tests
{
    public class AppUpdaterTests : ServiceTestBase
    {
        [Fact]
        public void CheckNeedToUpdateIsTrueOnlyForAnotherVersion()
        {
            // Equal versions (2.0 against 2.0) must give false, and installed 1.0 against served
            // 2.0 must give true. Each check uses a fresh updater.
            AddVersion("2.0");
            WriteApp(_appPath, "2.0");
            Assert.False(CreateUpdater().CheckNeedToUpdate());
            WriteApp(_appPath, "1.0");
            Assert.True(CreateUpdater().CheckNeedToUpdate());
        }

        [Fact]
        public void UpdatePutsNewVersionInAppFolderAndOldInBackup()
        {
            WriteApp(_appPath, "1.0");
            AddVersion("2.0");
            var updater = CreateUpdater();
            // Update is called only after CheckNeedToUpdate, which is the order this test
            // exercises. The old 1.0 config must end up under tmp/backup/.
            updater.CheckNeedToUpdate();
            Assert.True(updater.Update());
            Assert.Contains("\"2.0\"", Config(_appPath));
            Assert.Contains("\"1.0\"", Config(_tmpPath + "backup/"));
        }

        [Fact]
        public void UpdateKeepsAppWhenDownloadFails()
        {
            WriteApp(_appPath, "1.0");
            // Nothing listens on this free port, so the download fails. The check is still
            // expected to say true, and the app must stay at 1.0.
            var updater = new AppUpdater("http://127.0.0.1:" + FreePort() + "/update", _tmpPath, _appPath, "App");
            Assert.True(updater.CheckNeedToUpdate());
            Assert.False(updater.Update());
            Assert.Contains("\"1.0\"", Config(_appPath));
            // Получен не архив
            File.WriteAllText(_versionsPath + "2.0.zip", "no zip");
            // A corrupt 2.0.zip must not break UpdateAndRun, and the installed 1.0 must remain.
            Assert.True(CreateUpdater().UpdateAndRun());
            Assert.Contains("\"1.0\"", Config(_appPath));
        }

        [Fact]
        public void RestoreFailsWithoutBackup()
        {
            WriteApp(_appPath, "1.0");
            // Without a prior Update there is no backup, so Restore must fail.
            Assert.False(CreateUpdater().Restore());
        }

        [Fact]
        public void RunStartsTheExeOnlyWhereItExists()
        {
            WriteApp(_appPath, "1.0");
            Assert.True(CreateUpdater().Run());
            // The exe is a shell script made executable by WriteApp. Once it is deleted, Run must
            // fail.
            File.Delete(_appPath + "App.exe");
            Assert.False(CreateUpdater().Run());
        }

        [Fact]
        public void UpdateAndRunReplacesOlderAppAndStartsIt()
        {
            WriteApp(_appPath, "1.0");
            AddVersion("2.0");
            Assert.True(CreateUpdater().UpdateAndRun());
            Assert.Contains("\"2.0\"", Config(_appPath));
        }

        [Fact]
        public void UpdateAndRunKeepsRestoredVersionWhereNewOneLacksExe()
        {
            WriteApp(_appPath, "2.0");
            // The served 3.0 lacks App.exe. UpdateAndRun must still succeed and leave 2.0 with its
            // exe in place.
            AddVersion("3.0", false);
            Assert.True(CreateUpdater().UpdateAndRun());
            Assert.True(File.Exists(_appPath + "App.exe"));
            Assert.Contains("\"2.0\"", Config(_appPath));
        }

        [Fact]
        public void CleanupTempDataRemovesZipTempAndBackup()
        {
            WriteApp(_appPath, "1.0");
            AddVersion("2.0");
            var updater = CreateUpdater();
            updater.CheckNeedToUpdate();
            updater.Update();
            updater.CleanupTempData();
            Assert.False(File.Exists(_tmpPath + "downloaded.zip"));
            Assert.False(Directory.Exists(_tmpPath + "backup/"));
            // Cleanup must remove the whole tmp folder, not only the zip and backup/ inside it.
            Assert.False(Directory.Exists(_tmpPath));
        }
    }
}
