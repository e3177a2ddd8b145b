/*
 * Tests CommandLineParser against a small Settings class whose properties carry CommandLineSwitch
 * attributes. Each test builds a parser over a fresh Settings and feeds it a command line. It then
 * checks the properties that were set, the switches left unmatched, the exceptions thrown and the
 * Usage, Options and ExplicitOptions text. The "in-process" collection makes xUnit run these tests
 * one at a time with LibraryTests, which also changes static state.
 */
using System;
using Xunit;

namespace GalveTix.CalbeMex.Tests
{
    [Collection("in-process")]
    public class CommandLineParserTests
    {
        public enum Colour { Red, Green }

        /// <summary>
        /// One switch of each kind the tests use: int, bool with the alias "f", string and enum.
        /// Count is the only switch whose third attribute argument is false, and it is the only one
        /// UsageOptionsAndExplicitOptions expects to be absent from Usage.
        /// </summary>
        public class Settings
        {
            [CommandLineSwitch("count", "A count", false)]
            public int Count { get; set; }

            [CommandLineSwitch("flag", "A flag", true, "f")]
            public bool Flag { get; set; }

            [CommandLineSwitch("name", "A name", true)]
            public string Name { get; set; }

            [CommandLineSwitch("colour", "A colour", true)]
            public Colour Colour { get; set; }
        }

        /// <summary>
        /// Clears the static CommandLineSwitchAttribute.ResourceManager so that no value set
        /// elsewhere carries into this parse. The false argument marks a line with no leading
        /// program name, unlike the true calls with prog.exe further down.
        /// </summary>
        private static Settings Parse(string commandLine, out CommandLineParser parser)
        {
            CommandLineSwitchAttribute.ResourceManager = null;
            var settings = new Settings();
            parser = new CommandLineParser(settings);
            parser.Parse(commandLine, false);
            return settings;
        }

        /// <summary>
        /// A bare boolean switch means true, and a following word sets it: "yes" gives true, while
        /// "0" and "no" give false. The "-", "/" and "--" prefixes all work, a value can also
        /// follow a colon, and "f" reaches Flag through its alias.
        /// </summary>
        [Theory]
        [InlineData("-flag", true)]
        [InlineData("-flag yes", true)]
        [InlineData("-flag 0", false)]
        [InlineData("/f", true)]
        [InlineData("--f:no", false)]
        public void BooleanWordsAndAliases(string commandLine, bool expected)
        {
            Assert.Equal(expected, Parse(commandLine, out _).Flag);
        }

        /// <summary>
        /// "-other" names no switch, so it goes to UnmatchedSwitches instead of throwing. The
        /// quoted "two words" reaches Name as one value, and "green" matches the enum member Green
        /// despite the different case.
        /// </summary>
        [Fact]
        public void ValuesOfEachKindAreSetAndTheRestIsUnmatched()
        {
            var settings = Parse("-count 5 -name \"two words\" -colour green -other", out CommandLineParser parser);
            Assert.Equal(5, settings.Count);
            Assert.Equal("two words", settings.Name);
            Assert.Equal(Colour.Green, settings.Colour);
            Assert.Equal(new[] { "-other" }, parser.UnmatchedSwitches);
        }

        /// <summary>
        /// A word that Flag cannot read throws ArgumentException, while an int or enum value that
        /// fails to convert throws SwitchParsingException.
        /// </summary>
        [Theory]
        [InlineData("-flag maybe", typeof(ArgumentException))]
        [InlineData("-count five", typeof(SwitchParsingException))]
        [InlineData("-colour blue", typeof(SwitchParsingException))]
        public void BadValuesThrow(string commandLine, Type exception)
        {
            Assert.Throws(exception, () => Parse(commandLine, out _));
        }

        /// <summary>
        /// The empty line must parse without error. The array overload needs no quoting. The line
        /// overload with true drops the first token as the program name, even when that token is
        /// quoted and holds spaces. The trailing "left over" sets nothing.
        /// </summary>
        [Fact]
        public void ParseOfArgumentsAndOfALineWithTheProgramName()
        {
            Parse("", out CommandLineParser parser);
            var settings = new Settings();
            parser = new CommandLineParser(settings);
            parser.Parse(new[] { "-name", "x", "-f" });
            Assert.Equal("x", settings.Name);
            Assert.True(settings.Flag);

            settings = new Settings();
            new CommandLineParser(settings).Parse("prog.exe -name y", true);
            Assert.Equal("y", settings.Name);

            settings = new Settings();
            new CommandLineParser(settings).Parse("\"C:\\My Apps\\prog.exe\" -name \"y z\" -colour \"green\" \"left over\"", true);
            Assert.Equal("y z", settings.Name);
            Assert.Equal(Colour.Green, settings.Colour);
        }

        /// <summary>
        /// With only a bare -name given, Usage lists -flag followed by its alias line and lists
        /// -colour, but leaves out -count. Options shows switches with their current values, here
        /// False for flag and an empty value for name. ExplicitOptions shows only the switch named
        /// on the line.
        /// </summary>
        [Fact]
        public void UsageOptionsAndExplicitOptions()
        {
            Parse("-name", out CommandLineParser parser);
            Assert.Contains("\t-flag       true/false \tA flag\n\t-f          \t\t * Alias for \"-flag\" switch\n", parser.Usage);
            Assert.Contains("\t-colour     Enum \tA colour\n", parser.Usage);
            Assert.DoesNotContain("-count", parser.Usage);
            Assert.Contains("\tflag       False\n", parser.Options);
            Assert.Contains("\tname       \n", parser.Options);
            Assert.Contains("\tname       \n", parser.ExplicitOptions);
            Assert.DoesNotContain("flag", parser.ExplicitOptions);
        }
    }
}
