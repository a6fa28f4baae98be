/*
 * Checks the static helpers of SYMETIX_ClassLib.Objets on their own: the shape of the SHA1 and MD5
 * text, the StrCrypt/StrDecrypt pair, settings kept apart from the database file, version ordering
 * and millisecond timestamps. Each test calls the helpers directly and needs no app session. Only
 * the settings test touches process-wide state: it points HOME and XDG_DOCUMENTS_DIR at a
 * temporary folder and restores both afterwards.
 */
using System;
using System.IO;
using SYMETIX_ClassLib;
using Xunit;

namespace Tests
{
    // The rules of SYMETIX_ClassLib.Objets that the sync protocol and the login rest on.
    public class ObjetsTests
    {
        [Fact]
        public void HashShapesFitTheProtocol()
        {
            // The params file separator stands at index 40, and the MD5 text is a TripleDES key (16 or 24 bytes).
            Assert.Matches("^[0-9a-f]{40}$", Objets.SHA1("pour:jdupont:params", false));
            // Latin1 encodes one byte per character, so 24 bytes means the MD5 text is 24
            // characters long and can be used as a 24-byte TripleDES key as it stands.
            Assert.Equal(24, System.Text.Encoding.Latin1.GetBytes(Objets.MD5("clé", false)).Length);
            Assert.NotEqual(Objets.SHA1("a", false), Objets.SHA1("b", false));
        }

        [Fact]
        public void StrCryptRoundTripsAndNeedsTheKey()
        {
            string c = Objets.StrCrypt("Jean Dupont", "Kcomjdupont");
            // The encrypted text must hold no ':', '_', CR or LF, so it can sit inside data split
            // on those characters.
            Assert.DoesNotMatch("[:_\r\n]", c);
            Assert.Equal("Jean Dupont", Objets.StrDecrypt(c, "Kcomjdupont", false));
            // Decrypting with another key must not give back the plain text.
            Assert.NotEqual("Jean Dupont", Objets.StrDecrypt(c, "autre", false));
        }

        [Fact]
        public void LocalSettingsOutliveTheDatabaseFile()
        {
            // HOME and XDG_DOCUMENTS_DIR both point at this fresh folder, so the Documents path
            // resolved below falls inside it and the real one is left alone.
            string home = Directory.CreateTempSubdirectory("home").FullName;
            string old = Environment.GetEnvironmentVariable("HOME"), oldDocuments = Environment.GetEnvironmentVariable("XDG_DOCUMENTS_DIR");
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", home);
            try
            {
                string db = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BonsSAV.db");
                File.WriteAllText(db, "x");
                // The setting is saved while BonsSAV.db exists and read back after the file is
                // deleted, so it must be stored somewhere other than that file.
                Objets.LocalSaveSetting("App", "Config", "LastLogin", "jdupont");
                File.Delete(db);
                Assert.Equal("jdupont", Objets.LocalGetSetting("App", "Config", "LastLogin"));
                // A key that was never saved returns the default passed in, here "4".
                Assert.Equal("4", Objets.LocalGetSetting("App", "Params", "LogLevel", "4"));
            }
            finally
            {
                // Restored in finally, even when an assertion fails, so later code in the same
                // process sees the real folders again.
                Environment.SetEnvironmentVariable("HOME", old);
                Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", oldDocuments);
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void VersionsCompareByNumbers()
        {
            // The parts compare as numbers: 9 < 10, so "1.10.0" is higher than "1.9.0", although a
            // plain string compare would order them the other way. The call is true when its
            // second argument is the higher version.
            Assert.True(Objets.IsUpperVersion("1.9.0", "1.10.0"));
            Assert.False(Objets.IsUpperVersion("1.10.0", "1.9.0"));
            // An empty second version is never higher.
            Assert.False(Objets.IsUpperVersion("1.0.0", ""));
        }

        [Fact]
        public void TimeStampsAreUniqueInALoop()
        {
            // Two calls made back to back, most likely in the same millisecond, must still return
            // different values.
            Assert.NotEqual(Objets.TimeStampMs(), Objets.TimeStampMs());
        }
    }
}
