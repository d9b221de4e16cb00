/*
 * Types one line into console input at a time and checks how CliUtils reads it: an integer within
 * bounds, quoted paths returned without their quotes, and a file path made full or rejected when
 * empty.
 */
using System;
using System.IO;
using Belsarel.VI.App.Common.CliComponents.Utils;
using Xunit;

namespace Security.Tests
{
    public class CliUtilsTests
    {
        /// <summary>
        /// Replaces Console.In with a reader over this one line, so the next read gets exactly it.
        /// </summary>
        private static void Type(string line)
        {
            Console.SetIn(new StringReader(line + Environment.NewLine));
        }

        [Fact]
        public void GetIntInputTakesANumberWithinTheLimits()
        {
            Type("10");

            // 10 equals the upper bound, so the top limit is inclusive.
            Assert.Equal(10, CliUtils.GetIntInput(1, 10));
        }

        [Fact]
        public void QuotedPathsAreTakenWithoutTheirQuotes()
        {
            // GetTempPath ends with a separator on Unix; trimming it lets the returned directory
            // compare equal.
            var directory = Path.GetTempPath().TrimEnd('/');
            var file = Path.Combine(directory, Guid.NewGuid() + ".json");
            File.WriteAllText(file, "{}");

            Type("\"" + directory + "\"");
            Assert.Equal(directory, CliUtils.GetValidDirectory());
            Type("\"" + file + "\"");
            Assert.Equal(file, CliUtils.GetValidFileOfType());
        }

        [Fact]
        public void IsValidFilePathGivesTheFullPathOrFalseOnAnEmptyLine()
        {
            Type("");
            Assert.False(CliUtils.IsValidFilePath(out var empty));
            Assert.Null(empty);

            Type("input.txt");
            Assert.True(CliUtils.IsValidFilePath(out var value));
            // A relative name is resolved against the current directory.
            Assert.Equal(Path.GetFullPath("input.txt"), value);
        }
    }
}
