/*
 * Checks FTPClientHelper against a local FTP server whose files sit in a folder on disk. Each test
 * places files on disk, calls the client and then looks at the disk again. FtpServerFixture starts
 * the server once for the test class and gives the account folder. Each test instance gets its own
 * local temp folder and a GUID-named remote folder. Dispose disconnects and deletes both folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using SYMETIX_FTPClientHelper;
using Xunit;

namespace Tests
{
    // The folder of the "Principal" account on the FTP stand-in, started once.
    public class FtpServerFixture
    {
        /// <summary>
        /// FTP_ROOT overrides the default root; the account folder is ftp.example under it.
        /// </summary>
        public readonly string Home = Path.Combine(Environment.GetEnvironmentVariable("FTP_ROOT") ?? "/tmp/bonssav-ftp", "ftp.example");

        public FtpServerFixture() { FtpServer.Start(); }
    }

    // The FTP calls of the sync, against the server stand-in (account of the "Principal" server).
    public class FtpClientHelperTests : IClassFixture<FtpServerFixture>, IDisposable
    {
        readonly FTPClientHelper ftp = new FTPClientHelper("ftp.example", "mobiledata_user", "<FTP_PASSWORD>", false, false, "", "/", false, false);
        readonly string local = Directory.CreateTempSubdirectory("ftpcli").FullName;
        /// <summary>
        /// The GUID name keeps each test's remote files apart from every other test's.
        /// </summary>
        readonly string remoteDir = "tests-" + Guid.NewGuid().ToString("N");
        readonly string serverDir;

        public FtpClientHelperTests(FtpServerFixture srv)
        {
            serverDir = Path.Combine(srv.Home, remoteDir);
            Directory.CreateDirectory(serverDir);
            ftp.AutoRetry = 2;
        }

        public void Dispose()
        {
            ftp.Disconnect();
            Directory.Delete(local, true);
            Directory.Delete(serverDir, true);
        }

        [Fact]
        public void GetKeepsTheFileWithTrueAndRemovesItWithFalse()
        {
            File.WriteAllText(Path.Combine(serverDir, "params"), "kept");
            File.WriteAllText(Path.Combine(serverDir, "ack"), "removed");

            // With the first call's options the server copy stays, and with the second call's it
            // is removed, as the asserts below check. Both calls save the file under its own name
            // in local.
            Assert.True(ftp.FTPGet("/" + remoteDir + "/params", local, pAutoDeleteFromFTP: true));
            Assert.True(ftp.FTPGet("/" + remoteDir + "/ack", local, "", null, pDelFilesAtBegin: false, pAutoDeleteFromFTP: false, pDeleteBeforeDownload: true, pTimeout: 60000));

            Assert.Equal("kept", File.ReadAllText(Path.Combine(local, "params")));
            Assert.Equal("removed", File.ReadAllText(Path.Combine(local, "ack")));
            Assert.True(File.Exists(Path.Combine(serverDir, "params")));
            Assert.False(File.Exists(Path.Combine(serverDir, "ack")));
        }

        [Fact]
        public void GetOfAMissingFileFailsWith550()
        {
            // The path has no leading slash. The failure shows as a false result and a 550 reply
            // code in LastErrorMessage.
            Assert.False(ftp.FTPGet(remoteDir + "/absent", local, pAutoDeleteFromFTP: true));
            Assert.Contains("(550)", ftp.LastErrorMessage);
        }

        [Fact]
        public void SendUnderAnotherNameIntoANewFolderThenListBareNames()
        {
            string src = Path.Combine(local, "BonsSAV.db.gz");
            File.WriteAllText(src, "db");

            // The support folder does not exist yet. The first send creates it and stores the file
            // under the given name; the second stores it under the source file's name.
            Assert.True(ftp.FTPSend(src, "/" + remoteDir + "/support", null, true, "jdupont_20240101_BonsSAV.db.gz", true, null, -1));
            Assert.True(ftp.FTPSend(src, "/" + remoteDir + "/support", null, false, "", true, null, 30000));

            Assert.Equal("db", File.ReadAllText(Path.Combine(serverDir, "support", "jdupont_20240101_BonsSAV.db.gz")));
            // true asks for bare names. Sort makes the comparison independent of the server's
            // order.
            var names = ftp.FTPListDirectory("/" + remoteDir + "/support", true);
            names.Sort();
            Assert.Equal(new[] { "BonsSAV.db.gz", "jdupont_20240101_BonsSAV.db.gz" }, names);
        }
    }
}
