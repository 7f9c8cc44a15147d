/*
 * Checks TokenStorage through the files it writes. It covers a token saved and loaded again, token
 * text that is too short or not numeric, and the app id file, which must keep its id between loads
 * and refuse an edited value.
 */
using System;
using System.IO;
using Xunit;

namespace CytaVel.Tests
{
    public class TokenStorageTests
    {
        [Fact]
        public void TokenFileReadsBackAsWritten()
        {
            TokenStorage.TokenInfo token = new TokenStorage.TokenInfo(2, 1700000000, 1800000000, "abc123");
            TokenStorage.SaveTokenToFile(token);
            TokenStorage.TokenInfo loaded = TokenStorage.LoadTokenFromFile();
            Assert.Equal("abc123", loaded.token);
            Assert.Equal(2, loaded.tokenType);
            Assert.Equal(1700000000, loaded.createDate);
            Assert.Equal(1800000000, loaded.validDate);
        }

        [Fact]
        public void MalformedTokenTextGivesEmptyToken()
        {
            // Two lines are too few and give an empty token. Four lines with a non-number where a
            // number goes throw.
            Assert.Equal(string.Empty, TokenStorage.TokenInfo.FromString("only\ntwo").token);
            Assert.Throws<FormatException>(() => TokenStorage.TokenInfo.FromString("t\nx\n1\n2"));
        }

        [Fact]
        public void AppIdFileKeepsItsIdAndRejectsTampering()
        {
            uint[] first = TokenStorage.LoadAppIdFile();
            Assert.Equal(first, TokenStorage.LoadAppIdFile());

            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Neo", "appId.dat");
            string[] lines = File.ReadAllText(file).Split('\n');
            // Flipping the lowest bit of the first stored number is enough for the load to return
            // a different id than the edited one. The file is deleted afterwards, so the next load
            // writes a new one.
            lines[0] = (uint.Parse(lines[0]) ^ 1).ToString();
            File.WriteAllText(file, string.Join("\n", lines));
            Assert.NotEqual(uint.Parse(lines[0]), TokenStorage.LoadAppIdFile()[0]);
            File.Delete(file);
        }
    }
}
