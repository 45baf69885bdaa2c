/*
 * Tests DirectoryUtils and GetHelper against the folders and the stub service inherited from
 * ServiceTestBase.
 */
using System.IO;
using Telemetry.Utils.CommonUtils.IO;
using Telemetry.Utils.DataServiceUtils.Client.Request;
using Xunit;

namespace Telemetry.BL.Updater.Tests
{
    public class UtilsTests : ServiceTestBase
    {
        [Fact]
        public void DeleteDirectoryIsTrueOnceTheFolderIsGone()
        {
            // A folder that never existed still counts as deleted.
            Assert.True(DirectoryUtils.DeleteDirectory(_root + "missing/"));
            // Nested content under app/sub/ checks that the delete is recursive.
            WriteApp(_appPath + "sub/", "1.0");
            Assert.True(DirectoryUtils.DeleteDirectory(_appPath));
            Assert.False(Directory.Exists(_appPath));
        }

        [Fact]
        public void CopyDirectoriesCopiesNestedFilesAndFailsWithoutSource()
        {
            WriteApp(_appPath + "sub/deeper/", "1.0");
            // CopyDirectories needs destination to exist, so tmp/ is created first.
            Directory.CreateDirectory(_tmpPath);
            Assert.True(DirectoryUtils.CopyDirectories(_appPath, _tmpPath));
            Assert.True(File.Exists(_tmpPath + "sub/deeper/App.exe.config"));
            // A missing source makes GetFiles throw, which the helper turns into false.
            Assert.False(DirectoryUtils.CopyDirectories(_root + "missing/", _tmpPath));
        }

        [Fact]
        public void GetHelperGivesNullOnErrorStatusAndWhenNothingListens()
        {
            // The stub has no 9.9.zip and answers 404. The second call targets a port with no
            // listener. Both must give null.
            Assert.Null(GetHelper.TryGetByteArrayByHttp(_serviceUri + "/9.9"));
            Assert.Null(GetHelper.TryGetStringByHttp("http://127.0.0.1:" + FreePort() + "/update"));
        }
    }
}
