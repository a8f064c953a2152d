/*
 * Checks that ValidateSourceData stops at the first R2P connection failure and that import then
 * returns nothing. With BezR2P "TAK", both return nothing even though the bin folder does not
 * exist.
 */
using AppBackend.Interfaces;
using System.IO;
using System.Linq;
using Xunit;

namespace AppBackend.Tests
{
    /// <summary>
    /// Runs through the stand-in for R2PApi10.dll (stubs/R2PApi10), which keeps its connection in
    /// one place, so these tests stay in one class and run one after another.
    /// </summary>
    public class R2PTests
    {
        /// <summary>
        /// Uses company 7 and a bin path under the test folder. The caller owns the returned
        /// TestFiles and must dispose it.
        /// </summary>
        private static TestFiles ReadSourceFiles(string noR2P, string r2pBin)
        {
            var files = new TestFiles();
            files.ReadConfig(TestFiles.Config(Path.Combine(files.Folder, "Zrodla"), noR2P: noR2P, r2pBin: Path.Combine(files.Folder, r2pBin), companyId: "7"));
            files.Write("Zrodla/a.xml", TestFiles.SourceFile(TestFiles.Worker("Jan", "Kowalski", TestFiles.Component("20", "7"))));
            files.Api.ReadAllSourceFiles();
            return files;
        }

        [Theory]
        [InlineData("R2PBin", "R2PBin/Dane7", "R2P_ACCESS_DENIED")]
        [InlineData("Brak", "R2PBin/Dane7", "R2P_CANNOT_CONNECT_TO_BIN")]
        [InlineData("R2PBin", "R2PBin/Dane4", "R2P_CANNOT_CONNECT_TO_DB")]
        public void ValidateSourceDataStopsAtConnection(string r2pBin, string database, string code)
        {
            using var files = ReadSourceFiles("NIE", r2pBin);
            // Write also creates the bin folder. With "Brak", the bin folder is missing. "Dane4"
            // does not match company 7. "Dane7" in the right folder reaches the access check.
            files.Write(database, "");

            var notification = Assert.Single(files.Api.ValidateSourceData());
            Assert.Equal(NotificationType.ERROR, notification.Type);
            Assert.Equal(code, notification.Code);
            Assert.Same(notification, files.Notifications.Last());
            Assert.Empty(files.Api.ImportSourceDataToR2P());
        }

        [Fact]
        public void ValidateSourceDataSkipsR2PWhenNoR2P()
        {
            using var files = ReadSourceFiles("TAK", "Brak");

            Assert.Empty(files.Api.ValidateSourceData());
            Assert.Empty(files.Api.ImportSourceDataToR2P());
        }
    }
}
