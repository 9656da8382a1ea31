/*
 * Checks that HWProfileObject gives back an added effect as text by its ParamType: type 0 is read
 * as a float, and types 1 and 2 as an int. The effect is added under de-DE and read under the
 * thread's earlier culture. The expected "1.5" therefore shows that adding does not store a de-DE
 * comma. A missing effect gives false and leaves the text as it was.
 */
using System;
using System.Globalization;
using System.Threading;
using Xunit;

namespace Meltazo.Tests
{
    public class HWProfileObjectTests
    {
        [Theory]
        [InlineData(0u, 1.5f, 0, "1.5")]
        [InlineData(1u, 0f, 42, "42")]
        [InlineData(2u, 0f, -7, "-7")]
        public void EffectReadsBackAsTextOfItsParamType(uint AParamType, float AFloat, int AInt, string AExpected)
        {
            stEffectsParamDetail detail = new stEffectsParamDetail();
            detail.ParamType = AParamType;
            // The four bytes hold the float for type 0 and the int for other types, matching
            // ParamValue's layout.
            detail.ParamValue = AParamType == 0 ? BitConverter.GetBytes(AFloat) : BitConverter.GetBytes(AInt);

            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            HWProfileObject profile = new HWProfileObject();
            profile.AddHWProfileEffect(MeltazoControlID.ScoutModeOnOff, detail);
            // Restored before the assertions, so a failing test does not leave the thread in
            // de-DE.
            Thread.CurrentThread.CurrentCulture = culture;

            string text = "";
            Assert.True(profile.GetHWProfileEffectValueAsString(MeltazoControlID.ScoutModeOnOff, ref text));
            Assert.Equal(AExpected, text);
        }

        [Fact]
        public void EffectThatWasNotAddedGivesFalse()
        {
            string text = "unchanged";
            Assert.False(new HWProfileObject().GetHWProfileEffectValueAsString(MeltazoControlID.ScoutModeOnOff, ref text));
            // The ref argument stays unchanged when the effect is missing.
            Assert.Equal("unchanged", text);
        }
    }
}
