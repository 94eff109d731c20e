/*
 * Checks that Parser fills RecvMessageCommandLineArgs from a command line; the second test expects
 * the defaults localhost and 3001.
 */
using ELBELIA.Common;
using Xunit;

namespace RecvMessage.Tests
{
    public class ParserTests
    {
        [Fact]
        public void SetsSwitchesOfEachTypeIgnoringCaseAndQuotes()
        {
            RecvMessageCommandLineArgs options = new RecvMessageCommandLineArgs();

            // The first token is skipped as the program, stripping quotes keeps the space in my
            // server, and -PORT matches Port ignoring case.
            new Parser("\"/opt/My Apps/RecvMessage\" \"/host:my server\" -PORT:4000 /show", options).Parse();

            Assert.Equal("my server", options.Host);
            Assert.Equal(4000, options.Port);
            Assert.True(options.Show);
            Assert.False(options.EnableEchoBack);
        }

        [Fact]
        public void SkipsUnknownSwitchesAndValuesThatDoNotConvert()
        {
            RecvMessageCommandLineArgs options = new RecvMessageCommandLineArgs();

            // Verbose matches no property, Port:abc and 99999999999 fail to convert, a Host with
            // no value is skipped, Show:maybe leaves Show true, and the later EnableEchoBack:false
            // wins.
            new Parser("RecvMessage /Verbose /Port:abc /Port:99999999999 /Host /Show /Show:maybe /EnableEchoBack /EnableEchoBack:false", options).Parse();

            Assert.Equal("localhost", options.Host);
            Assert.Equal(3001, options.Port);
            Assert.True(options.Show);
            Assert.False(options.EnableEchoBack);
        }
    }
}
