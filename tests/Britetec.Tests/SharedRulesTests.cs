/*
 * Checks shared helpers: a converter joining a version and a year, the server addresses in the
 * settings, command line option prototypes and value binding, text wrapping, software id parsing
 * and telemetry JSON. TestOption is the smallest concrete option and its ApplyValue does nothing,
 * so only the base class's parsing and binding are exercised.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Britetec.Tools;
using Xunit;

namespace Britetec.Tests
{
    public class SharedRulesTests
    {
        public SharedRulesTests()
        {
            // xUnit creates a new instance for each test, so this call runs before every test.
            PresentationFrameworkStandIn.Use();
        }

        private sealed class TestOption : CommandLineOption
        {
            /// <summary>
            /// The base constructor receives the prototype and the maximum value count, so an
            /// invalid prototype throws when the option is constructed.
            /// </summary>
            public TestOption(string prototype, int maxValueCount = 1)
                : base(prototype, null, maxValueCount)
            {
            }

            protected override void ApplyValue(OptionContext context)
            {
            }
        }

        [Fact]
        public void ConverterReadsItsWordFromTheProgramResources()
        {
            var converter = new VersionFromYearStartStringConverter();
            // Passes the version first and the year second, the order the multi-value converter
            // reads them in.
            Func<object, object, object> convert = (version, year) =>
                converter.Convert(new[] { version, year }, typeof(string), null, CultureInfo.InvariantCulture);

            // The word between the two values comes from the resources. A blank or null version is
            // dropped, a blank year gives empty text, and a single value throws.
            Assert.Equal("1.2 From 2015", convert("1.2", "2015"));
            Assert.Equal("From 2015", convert(" ", "2015"));
            Assert.Equal("From 2015", convert(null, "2015"));
            Assert.Equal(string.Empty, convert("1.2", " "));
            Assert.Throws<InvalidOperationException>(() => converter.Convert(new object[] { "1.2" }, typeof(string), null, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void EveryServerUriOfTheSettingsIsOnThisMachine()
        {
            // Reflection collects the public instance settings whose names end in Uri or Url and
            // parses each one. Exactly nine are expected, so adding such a setting means changing
            // the count, and every address must be loopback.
            var uris = typeof(Britetec.Properties.Settings).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.Name.EndsWith("Uri") || p.Name.EndsWith("Url"))
                .Select(p => new Uri((string)p.GetValue(Britetec.Properties.Settings.Default)))
                .ToList();

            Assert.Equal(9, uris.Count);
            Assert.All(uris, uri => Assert.True(uri.IsLoopback, uri.ToString()));
        }

        [Fact]
        public void OptionPrototypeGivesNamesAndValueRequirement()
        {
            // Names are separated by "|". A trailing "=" marks a required value, ":" an optional
            // one, and no marker makes a flag.
            var required = new TestOption("n|name=");
            Assert.Equal(new[] { "n", "name" }, required.GetNames());
            Assert.Equal(ValueRequirement.Required, required.GetValueRequirement());
            Assert.Equal(ValueRequirement.Optional, new TestOption("o:").GetValueRequirement());
            Assert.Equal(ValueRequirement.None, new TestOption("v|verbose").GetValueRequirement());
            // With room for two values, text in braces is one multi-character separator and each
            // other character is a separator of its own, so ",{::}" gives "," and "::".
            Assert.Equal(new[] { ",", "::" }, new TestOption("x=,{::}", 2).GetValues());

            // Refused prototypes: different markers on different names, an empty name, a value
            // option allowed zero values, a flag allowed two values, and an unclosed brace.
            Assert.Throws<ArgumentException>(() => new TestOption("a=|b:"));
            Assert.Throws<ArgumentException>(() => new TestOption("a||b"));
            Assert.Throws<ArgumentException>(() => new TestOption("x=", 0));
            Assert.Throws<ArgumentException>(() => new TestOption("flag", 2));
            Assert.Throws<ArgumentException>(() => new TestOption("x={a", 2));
        }

        [Fact]
        public void OptionValuesAreCheckedAgainstTheOptionBeingBound()
        {
            // The value collection is taken before any option is set and stays tied to the
            // context, so it follows each later SetOption.
            var context = new OptionContext(new OptionSet());
            ValueCollection values = context.GetOptionValues();
            // Reading a value before any option is set throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => values[0]);

            context.SetOption(new TestOption("o:"));
            // An optional option has one slot, which reads as null when no value was given; index
            // 1 is out of range.
            Assert.Null(values[0]);
            Assert.Throws<ArgumentOutOfRangeException>(() => values[1]);

            context.SetOption(new TestOption("n|name="));
            context.SetOptionName("name");
            // A required option with no value throws OptionException, and once a value is added it
            // reads back.
            Assert.Throws<OptionException>(() => values[0]);
            values.Add("v");
            Assert.Equal("v", values[0]);

            // Binding clears the context's option and its values, so the context is ready for the
            // next option.
            context.GetOption().Bind(context);
            Assert.Null(context.GetOption());
            Assert.Empty(values);
        }

        [Fact]
        public void TextIsSplitAfterBreakCharactersWithinEachWidth()
        {
            // Lines break after spaces within each width, and a word longer than the width is cut.
            // An empty width list splits only at newlines.
            Assert.Equal(new[] { "ab cd", "efgh ijk" }, TextSplitter.SplitLines("ab cd efgh ijk", new[] { 10 }));
            Assert.Equal(new[] { "abcd", "efgh" }, TextSplitter.SplitLines("abcdefgh", new[] { 4 }));
            Assert.Equal(new[] { "one", "two three" }, TextSplitter.SplitLines("one\ntwo three", new int[0]));
            Assert.Equal(new[] { "a b", "c d", "e f" }, TextSplitter.SplitLines("a b c d e f", new[] { 4, 4 }));
            // A width of 1 throws only when the lines are enumerated, while null widths throw at
            // the call itself.
            Assert.Throws<ArgumentOutOfRangeException>(() => TextSplitter.SplitLines("abc", new[] { 1 }).ToList());
            Assert.Throws<ArgumentNullException>(() => TextSplitter.SplitLines("abc", (int[])null));
        }

        [Fact]
        public void SoftwareIdGivesQueuePositionAndCore()
        {
            // A matching id is "ID: ", then the queue number, a dot and the core. An empty number
            // gives 0, and a text that does not match gives -1 and a null core.
            Assert.True(SwIdHelper.MatchesPattern("ID: 12.ABC123"));
            Assert.Equal(12, SwIdHelper.GetQueuePosition("ID: 12.ABC123"));
            Assert.Equal("ABC123", SwIdHelper.GetCore("ID: 12.ABC123"));
            Assert.Equal(0, SwIdHelper.GetQueuePosition("ID: .abc"));
            Assert.False(SwIdHelper.MatchesPattern("12.ABC"));
            Assert.Equal(-1, SwIdHelper.GetQueuePosition("12.ABC"));
            Assert.Null(SwIdHelper.GetCore("12.ABC"));
        }

        [Fact]
        public void TelemetryMessageKeepsKindAndMessageFirstAndRefusesTheirKeys()
        {
            // Kind and Message come first, followed by the extra entries. A null dictionary gives
            // "{}", with no kind or message either, and an extra key named Kind throws.
            Assert.Equal("{\"Kind\":\"k\",\"Message\":\"m\",\"DIDs\":\"1,2\"}",
                JSONTelemetryMsg.GetPlainJSON("k", "m", new Dictionary<string, string> { { "DIDs", "1,2" } }));
            Assert.Equal("{}", JSONTelemetryMsg.GetPlainJSON("k", "m", (Dictionary<string, string>)null));
            Assert.Throws<ArgumentException>(() => JSONTelemetryMsg.GetPlainJSON("k", "m", new Dictionary<string, string> { { "Kind", "x" } }));
        }
    }
}
