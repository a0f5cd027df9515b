/*
 * Pins down TimeStamp and RawTimeStamp arithmetic: long values are milliseconds, doubles are
 * seconds, and text and medians are cut to the precision rather than rounded.
 */
using System.Linq;
using ObriNo.Core.Model;
using Xunit;

namespace ObriNo.Tests
{
    public class TimeStampTests
    {
        [Theory]
        [InlineData(47351L, TimeStamp.Precision.Thousandths, "47.351")]
        [InlineData(65250L, TimeStamp.Precision.Hundredths, "1:05.25")]
        [InlineData(3723456L, TimeStamp.Precision.Tenths, "1:02:03.4")]
        [InlineData(47359L, TimeStamp.Precision.Hundredths, "47.35")]
        [InlineData(5L, TimeStamp.Precision.Thousandths, "0.005")]
        [InlineData(-700L, TimeStamp.Precision.Tenths, "-0.7")]
        [InlineData(47351L, (TimeStamp.Precision)0, "47.351")]
        public void ToString_ShowsTheDigitsOfThePrecision_CutNotRounded(long milliseconds, TimeStamp.Precision precision, string expected)
        {
            // For example, 3723456 ms is 1 h 2 min 3.456 s, which shows with hours and cut to
            // tenths as 1:02:03.4, and a precision of 0 prints like Thousandths.
            Assert.Equal(expected, new TimeStamp(milliseconds).ToString(precision));
        }

        [Fact]
        public void LongValueIsMilliseconds_AndDoublesAreSeconds()
        {
            var lap = new TimeStamp(47.351);

            Assert.Equal(47351L, lap.LongValue);
            Assert.Equal(lap.Add(10000L), lap.Add(10d));
            Assert.Equal(TimeStamp.FromSeconds(90), TimeStamp.FromMinutes(1.5));
            // 90001 / 2 is 45000.5 and 45001 is expected, so this division rounds that half up
            // instead of cutting it.
            Assert.Equal(new TimeStamp(45001L), new TimeStamp(90001L) / 2);
            Assert.True(new TimeStamp(5001L) > new TimeStamp(5000L));
        }

        [Fact]
        public void Median_TakesTheMiddle_OrTheMeanOfTheTwoMiddles_CutToPrecision()
        {
            Assert.Equal(new TimeStamp(2000L), TimeStamp.Median(new[] { 3000L, 1000L, 2000L }.Select(x => new TimeStamp(x)), TimeStamp.Precision.Thousandths));
            // The middle two values are 2000 and 3009, and their mean of 2504.5, cut to tenths,
            // gives 2500.
            Assert.Equal(new TimeStamp(2500L), TimeStamp.Median(new[] { 1000L, 2000L, 3009L, 4000L }.Select(x => new TimeStamp(x)), TimeStamp.Precision.Tenths));
            Assert.Equal(TimeStamp.Zero, TimeStamp.Median(Enumerable.Empty<TimeStamp>(), TimeStamp.Precision.Thousandths));
        }

        [Fact]
        public void RawTimeStamp_ParsesDecoderSeconds_AndScalesToMilliseconds()
        {
            Assert.Equal(3723045L, RawTimeStamp.Parse("3723.045").LongValue);
            // Multiplying by 1000.0 scales the whole value, so 1700000000 becomes 1700000000000.
            Assert.Equal(1700000000000L, (new RawTimeStamp(1700000000L) * 1000.0).LongValue);
            Assert.Equal(new RawTimeStamp(1200L), new RawTimeStamp(1000L) + (new RawTimeStamp(1400L) - new RawTimeStamp(1000L)) / 2);
            // Cutting 47359 to hundredths drops its last digit and gives 47350.
            Assert.Equal(new TimeStamp(47350L), new RawTimeStamp(47359L).ToTimeStamp(TimeStamp.Precision.Hundredths));
        }
    }
}
