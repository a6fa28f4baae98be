/*
 * Exercises the packing helpers that sync uses: SYMETIX_GZip compression of files and strings
 * (with an optional password), the SYMETIX_GZipMultiFiles archive of files named relative to a
 * base path, and ZenviTo.DataSetToDB, which turns a DataSet into SQL statements. Each test works
 * in its own temporary folder, and Dispose removes that folder.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    // The library calls the sync rests on (gzip + TripleDES packing, multi-file archive, DataSet to SQL).
    public class PackingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own directory, which
        /// Dispose deletes recursively.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("packing").FullName;

        public void Dispose() { Directory.Delete(dir, true); }

        [Fact]
        public void FileCompressThenDecompressGivesTheSameBytes()
        {
            string src = Path.Combine(dir, "a.txt"), gz = src + ".gz", back = Path.Combine(dir, "b.txt");
            // 500 copies of the same short phrase are highly repetitive, so gzip output must come
            // out smaller than the source.
            File.WriteAllText(src, string.Concat(Enumerable.Repeat("Bon SAV n°12 ; ", 500)));
            SYMETIX_GZip.FileCompress(src, gz);
            SYMETIX_GZip.FileDecompress(gz, back);
            Assert.True(new FileInfo(gz).Length < new FileInfo(src).Length);
            Assert.Equal(File.ReadAllText(src), File.ReadAllText(back));
        }

        [Fact]
        public void StringPackingRoundTripsWithAndWithoutPassword()
        {
            string plain = Path.Combine(dir, "plain.gz"), crypted = Path.Combine(dir, "crypted.gz");
            SYMETIX_GZip.StrToGzFile("<DS>données</DS>", plain);
            // The same text is written twice: once plain and once with the password that the
            // decryption below needs.
            SYMETIX_GZip.StrToGzFile("<DS>données</DS>", crypted, "Kcomjdupont");
            Assert.Equal("<DS>données</DS>", SYMETIX_GZip.GzFileToStr(plain));
            Assert.Equal("<DS>données</DS>", SYMETIX_GZip.GzFileToStr(crypted, "Kcomjdupont"));
            // Reading the encrypted file without the password must throw rather than return text.
            Assert.ThrowsAny<Exception>(() => SYMETIX_GZip.GzFileToStr(crypted));
        }

        [Fact]
        public void MultiFilesArchiveWritesThenReads()
        {
            File.WriteAllText(Path.Combine(dir, "un.txt"), "premier");
            File.WriteAllText(Path.Combine(dir, "deux.txt"), "second");
            // BasePath ends with a slash, and AddFile takes names relative to it.
            var archive = new SYMETIX_GZipMultiFiles { BasePath = dir + "/" };
            archive.AddFile("un.txt");
            archive.AddFile("deux.txt");
            // A name added a second time does not make a second entry: the archive read back lists
            // two files, in first-added order.
            archive.AddFile("un.txt");
            archive.WriteToGz(Path.Combine(dir, "all.gz"), "secret");

            var read = new SYMETIX_GZipMultiFiles();
            read.ReadFromGz(Path.Combine(dir, "all.gz"), "secret");
            Assert.Equal(new[] { "un.txt", "deux.txt" }, read.Files.Select(f => f.FileName));
            // ExportAllFiles writes each entry, under its stored name, into the given folder.
            read.ExportAllFiles(Path.Combine(dir, "out"));
            Assert.Equal("second", File.ReadAllText(Path.Combine(dir, "out", "deux.txt")));
        }

        [Fact]
        public void DataSetToSqlWritesInsertsWithCleanedValues()
        {
            var ds = new DataSet();
            var t = ds.Tables.Add("Articles");
            t.Columns.Add("Reference", typeof(string));
            t.Columns.Add("Prix", typeof(double));
            t.Columns.Add("Livraison", typeof(DateTime));
            // The values cover the edge cases of SQL text: an apostrophe in a string, a fractional
            // double and a date with milliseconds (250).
            t.Rows.Add("L'écrou", 2.5, new DateTime(2025, 3, 25, 14, 5, 9, 250));
            // pDeleteBefore puts a DELETE FROM for the table ahead of its INSERT statements.
            var sql = string.Join("\n", ZenviTo.ZenviTo.DataSetToDB(ds, pDeleteBefore: true));
            Assert.Contains("DELETE FROM [Articles]", sql);
            // An apostrophe inside a value is doubled in the quoted SQL string.
            Assert.Contains("'L''écrou'", sql);
            // The double is written with a '.' decimal separator, and the date is quoted as
            // yyyy-MM-dd HH:mm:ss.fff, so 250 ms becomes ".250".
            Assert.Contains("2.5,'2025-03-25 14:05:09.250'", sql);
        }
    }
}
