using System.IO;
using Xunit;

public class DeinstallationStubTests
{
    [Fact]
    public void CleansItsOwnFolderAndKeepsOtherFiles()
    {
        using (Install install = new Install())
        {
            string dir = install.Folder;
            foreach (string name in new[] { "a.InstallLog", "a.InstallState", "notes.txt", "x.tmp", "keep.dat" })
                File.WriteAllText(Path.Combine(dir, name), "x");
            foreach (string sub in new[] { "AutoBackup", "CachedData", "CompressedRecords" })
            {
                Directory.CreateDirectory(Path.Combine(dir, sub));
                File.WriteAllText(Path.Combine(dir, sub, "f.bin"), "x");
            }
            // WriteAllText does not create folders, so this relies on Contacts already existing in
            // the folder.
            File.WriteAllText(Path.Combine(dir, "Contacts", "keep.ctc"), "x");

            string output;
            Assert.Equal(0, install.Run("mono", "TotalSecureMessagingDeinstallationStub.exe", out output));

            // notes.txt and x.tmp go while keep.dat stays, so not every file of the folder is
            // removed.
            foreach (string name in new[] { "a.InstallLog", "a.InstallState", "notes.txt", "x.tmp" })
                Assert.False(File.Exists(Path.Combine(dir, name)), name);
            foreach (string sub in new[] { "AutoBackup", "CachedData", "CompressedRecords" })
                Assert.False(Directory.Exists(Path.Combine(dir, sub)), sub);
            Assert.True(File.Exists(Path.Combine(dir, "keep.dat")));
            Assert.True(File.Exists(Path.Combine(dir, "Contacts", "keep.ctc")));
            // The program itself and the contacts are expected to survive the cleanup.
            Assert.True(File.Exists(Path.Combine(dir, "ZenmeZaTeamMessengerServer.exe")));
        }
    }
}
