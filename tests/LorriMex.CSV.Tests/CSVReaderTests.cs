/*
 * xUnit tests for CSVReader that cover its constructors, option setters and Read callback. Each
 * test writes its own temporary file with Write, then collects rows through ReadAll or its own
 * handler. The tests check the default options, that refused options throw and leave the earlier
 * value in place, and how the header is handled. They also cover quoted values, stopping early
 * when the handler returns false, and how a stray line break is reported as an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LorriMex.CSV;
using Xunit;

namespace LorriMex.CSV.Tests
{
    public class CSVReaderTests
    {
        /// <summary>Writes text to a new file in a temporary folder and returns its path.</summary>
        private static string Write(string text)
        {
            string dir = Path.Combine(Path.GetTempPath(), "LorriMex.CSV.Tests");
            Directory.CreateDirectory(dir);
            // A GUID in "N" format gives every call its own file name, so tests never read each
            // other's data.
            string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".csv");
            // UTF8Encoding(false) writes no byte-order mark, so the file holds exactly the given
            // text.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        /// <summary>Reads every row, returning the rows and Read's result.</summary>
        private static List<string[]> ReadAll(CSVReader reader, out bool result)
        {
            var rows = new List<string[]>();
            // The handler always returns true, so Read goes on to the end; result receives Read's
            // own return value.
            result = reader.Read((values, error, info) => { rows.Add(values); return true; });
            return rows;
        }

        [Fact]
        public void Constructors_OpenTheFileWithTheirOptions()
        {
            string path = Write("a,b\n1,2\n");

            var plain = new CSVReader(path, Encoding.UTF8);
            Assert.Equal(',', plain.Delimit);
            // The default line code is Environment.NewLine, so the reader built with "\n" below
            // reads this file the same way on every platform.
            Assert.Equal(Environment.NewLine, plain.LineCode);
            Assert.Equal('\t', new CSVReader(path, Encoding.UTF8, '\t').Delimit);

            var full = new CSVReader(path, Encoding.UTF8, ',', "\n");
            var rows = ReadAll(full, out bool result);
            Assert.True(result);
            Assert.Equal(new[] { "a", "b" }, full.HeaderValues);
            Assert.Equal(new[] { new[] { "1", "2" } }, rows);
        }

        [Fact]
        public void RefusedArgumentsThrowAndKeepThePreviousOption()
        {
            string path = Write("a\n");
            // This path is built but never written, so the constructor must report the file as not
            // found.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");

            Assert.Throws<FileNotFoundException>(() => new CSVReader(missing, Encoding.UTF8));
            // A semicolon is refused as a delimiter, while comma and tab are accepted.
            Assert.Throws<CSVDelimitException>(() => new CSVReader(path, Encoding.UTF8, ';'));
            Assert.Throws<CSVLineCodeException>(() => new CSVReader(path, Encoding.UTF8, ',', ""));
            Assert.Throws<CSVLineCodeException>(() => new CSVReader(path, Encoding.UTF8, ',', "x"));

            // The failed assignments below must leave these tab and "\r" options unchanged.
            var reader = new CSVReader(path, Encoding.UTF8, '\t', "\r");
            Assert.Throws<CSVDelimitException>(() => reader.Delimit = ';');
            Assert.Throws<CSVLineCodeException>(() => reader.LineCode = "");
            Assert.Equal('\t', reader.Delimit);
            Assert.Equal("\r", reader.LineCode);
            Assert.Throws<ArgumentNullException>(() => reader.Read(null));
        }

        [Fact]
        public void ChangedOptions_ReadATabFileWithCRLinesAndNoHeader()
        {
            // The options are changed after construction. With HeaderRead off, the first line
            // comes back as a row and HeaderValues stays null.
            var reader = new CSVReader(Write("a\tb\r1\t2\r"), Encoding.UTF8);
            reader.Delimit = '\t';
            reader.LineCode = "\r";
            reader.HeaderRead = false;

            var rows = ReadAll(reader, out bool result);

            Assert.True(result);
            Assert.Null(reader.HeaderValues);
            Assert.Equal(new[] { new[] { "a", "b" }, new[] { "1", "2" } }, rows);
        }

        [Fact]
        public void Read_ReportsEachRowKeepingEmptyValuesAndTheLastLine()
        {
            // The last line has no line code but is still reported, and the empty middle value
            // comes back as "".
            var reader = new CSVReader(Write("h1,h2,h3\n1,,3\n4,5,6"), Encoding.UTF8, ',', "\n");

            var rows = ReadAll(reader, out bool result);

            Assert.True(result);
            Assert.Equal(new[] { "h1", "h2", "h3" }, reader.HeaderValues);
            Assert.Equal(new[] { new[] { "1", "", "3" }, new[] { "4", "5", "6" } }, rows);

            // A file with only the header line, or with nothing at all, has no rows.
            Assert.Empty(ReadAll(new CSVReader(Write("h1,h2\n"), Encoding.UTF8, ',', "\n"), out result));
            Assert.True(result);
            Assert.Empty(ReadAll(new CSVReader(Write(""), Encoding.UTF8, ',', "\n"), out result));
        }

        [Fact]
        public void QuotedValues_KeepDelimitersLineBreaksAndDoubledQuotes()
        {
            // Traced: "a,b" keeps its comma, "x\ny" keeps the "\n" line code inside quotes, and
            // "say ""hi""" becomes say "hi".
            var reader = new CSVReader(Write("\"a,b\",\"x\ny\",\"say \"\"hi\"\"\"\nc,d,e\n"), Encoding.UTF8, ',', "\n");
            reader.HeaderRead = false;

            var rows = ReadAll(reader, out bool result);

            Assert.True(result);
            Assert.Equal(new[] { new[] { "a,b", "x\ny", "say \"hi\"" }, new[] { "c", "d", "e" } }, rows);
        }

        [Fact]
        public void HandlerReturningFalse_StopsTheReading()
        {
            var reader = new CSVReader(Write("h\n1\n2\n3\n"), Encoding.UTF8, ',', "\n");
            var rows = new List<string[]>();

            // The header line "h" goes to HeaderValues, not to the handler. The handler then sees
            // only "1", returns false, and Read stops and returns false.
            bool result = reader.Read((values, error, info) => { rows.Add(values); return false; });

            Assert.False(result);
            Assert.Equal(new[] { new[] { "1" } }, rows);
        }

        [Fact]
        public void BareLineBreakOutsideQuotes_EndsTheRowAsAnError()
        {
            // "\r" is not the "\n" line code. Outside quotes it ends the row a,b with the error
            // flag set, and reading goes on with "c" and then d,e,f.
            var reader = new CSVReader(Write("a,b\rc\nd,e,f\n"), Encoding.UTF8, ',', "\n");
            reader.HeaderRead = false;
            var reports = new List<(string[] Values, bool Error, string Message)>();

            bool result = reader.Read((values, error, info) => { reports.Add((values, error, info.Message)); return true; });

            Assert.True(result);
            Assert.Equal(3, reports.Count);
            Assert.Equal(new[] { "a", "b" }, reports[0].Values);
            Assert.True(reports[0].Error);
            Assert.NotEmpty(reports[0].Message);
            Assert.Equal(new[] { "c" }, reports[1].Values);
            Assert.False(reports[1].Error);
            Assert.Equal("", reports[1].Message);
            // After reading, reader.Error.CSV holds row 3 and column 3, and the test pins these
            // values.
            Assert.Equal(3, reader.Error.CSV.Row);
            Assert.Equal(3, reader.Error.CSV.Col);
        }
    }
}
