using System.Linq;
using Xunit;

namespace Britetec.Tests
{
    public class StartTests
    {
        // The command-line flags App reads at start: a flag given turns its switch on, one
        // switched off ("-flag-") gives null, and an unknown one stops the parse after the flags before it.
        [Fact]
        public void FlagsAreAppliedInOrderAndAnUnknownOneStopsTheParse()
        {
            string development = "unset", staging = "unset";
            var flags = new EnvironmentFlags();
            flags.AddEnvironmentFlag(Constants.PremiumMode, "development", o => development = o);
            flags.AddEnvironmentFlag(Constants.StagingMode, "staging", o => staging = o);

            flags.ParseParameters(new[] { "-dev", "/staging-" });
            Assert.Equal("dev", development);
            Assert.Null(staging);

            development = staging = "unset";
            Assert.Throws<EnvironmentFlagException>(() => flags.ParseParameters(new[] { "--dev", "-nosuchflag", "-staging" }));
            Assert.Equal("dev", development);
            Assert.Equal("unset", staging);
        }

        // Development mode's script compiler: a script becomes Lua bytecode, a syntax error is refused
        // with Lua's message and its line.
        [Fact]
        public void AScriptCompilesToBytecodeAndASyntaxErrorIsRefused()
        {
            var compiler = new LuaCompiler();

            byte[] bytecode = compiler.Compile("local answer = 6 * 7\nreturn answer");
            Assert.Equal(new byte[] { 0x1B, (byte)'L', (byte)'u', (byte)'a' }, bytecode.Take(4));

            var error = Assert.Throws<LuaCompilerException>(() => compiler.Compile("local a =\nreturn +"));
            Assert.Contains(":2:", error.Message);
        }
    }
}
