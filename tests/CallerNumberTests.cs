/*
 * Traces GetCallerFromNumber's parsing and formatting for a ten-digit number, a number with
 * country code and extension, a short internal number and a blocked call with no number; the given
 * name and the blocked and out-of-area flags are passed through.
 */
using PELDEBEX.Client.Phone.DeviceState;
using Xunit;

namespace DeviceStateTests
{
    public class CallerNumberTests
    {
        [Fact]
        public void CallerFromNumberParsesAndFormatsItsParts()
        {
            Caller caller = DeviceState.GetCallerFromNumber("Ann", "416-555-0101", false, false);
            Assert.Equal(new[] {null, "416", "5550101", null, "(416) 555-0101", "Ann"},
                         new[] {caller.CountryCode, caller.AreaCode, caller.LocalNumber, caller.Extension, caller.Number, caller.Name});

            // The first x, in "Ext.", ends the main number. The 11 digits before it give country
            // 1, area 416 and local 5550101, and the digits after it give extension 23. The
            // expected Number leaves the extension out.
            caller = DeviceState.GetCallerFromNumber(null, "1 (416) 555 0101 Ext. 23", false, true);
            Assert.Equal(new[] {"1", "416", "5550101", "23", "+1 (416) 555-0101"},
                         new[] {caller.CountryCode, caller.AreaCode, caller.LocalNumber, caller.Extension, caller.Number});
            Assert.True(caller.IfOutOfArea);

            // Three digits are neither 10 nor 11 long, so they stay the whole local number, with
            // no dash added.
            caller = DeviceState.GetCallerFromNumber("Desk", "101", false, false);
            Assert.Equal(new[] {null, null, "101", null, "101"},
                         new[] {caller.CountryCode, caller.AreaCode, caller.LocalNumber, caller.Extension, caller.Number});

            // An empty number gives null parts rather than empty strings.
            caller = DeviceState.GetCallerFromNumber("Private", "", true, false);
            Assert.Null(caller.Number);
            Assert.Null(caller.LocalNumber);
            Assert.True(caller.IfBlocked);
        }
    }
}
