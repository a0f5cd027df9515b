/*
 * Checks that Utf8Serializer writes TimeStamp and RawTimeStamp as bare millisecond numbers and
 * enums as their numbers. Null members are left out, and everything reads back, including a
 * property with a private setter.
 */
using ObriNo.Core.Infrastructure.Serialization.Utf8Json;
using ObriNo.Core.Model;
using Xunit;

namespace ObriNo.Tests
{
    public class Utf8SerializerTests
    {
        public enum Flag
        {
            Green = 0,
            Chequered = 4
        }

        public class LapDto
        {
            public TimeStamp LapTime { get; set; }

            public TimeStamp? BestLapTime { get; set; }

            public TimeStamp? Missing { get; set; }

            public RawTimeStamp Passing { get; set; }

            public RawTimeStamp? Fallback { get; set; }

            public Flag Flag { get; set; }

            /// <summary>
            /// The private setter must still be filled on reading, which the Name assertion checks.
            /// </summary>
            public string Name { get; private set; }

            public void Rename(string name)
            {
                Name = name;
            }
        }

        [Fact]
        public void TimeStampsGoAsTheirMilliseconds_NullsAreLeftOut_AndComeBack()
        {
            var serializer = new Utf8Serializer();
            var dto = new LapDto
            {
                LapTime = new TimeStamp(65250L),
                BestLapTime = new TimeStamp(64999L),
                Passing = new RawTimeStamp(1700000000123L),
                Flag = Flag.Chequered
            };
            dto.Rename("Kart 7");

            var json = serializer.Serialize(dto);
            // Deserialize takes a Type and returns object, hence the cast.
            var back = (LapDto)serializer.Deserialize(json, typeof(LapDto));

            // Missing and Fallback are null and so absent, Flag.Chequered goes out as 4, and the
            // members keep their declared order.
            Assert.Equal("{\"LapTime\":65250,\"BestLapTime\":64999,\"Passing\":1700000000123,\"Flag\":4,\"Name\":\"Kart 7\"}", json);
            Assert.Equal(dto.LapTime, back.LapTime);
            Assert.Equal(dto.BestLapTime, back.BestLapTime);
            Assert.Null(back.Missing);
            Assert.Null(back.Fallback);
            Assert.Equal(dto.Passing, back.Passing);
            Assert.Equal(Flag.Chequered, back.Flag);
            Assert.Equal("Kart 7", back.Name);
        }

        [Fact]
        public void AnExplicitNullTimeStampReadsBackAsNull()
        {
            // Here null is written out rather than left absent, and it must read back as null for
            // both nullable types.
            var back = (LapDto)new Utf8Serializer().Deserialize("{\"LapTime\":1000,\"Missing\":null,\"Fallback\":null}", typeof(LapDto));

            Assert.Equal(new TimeStamp(1000L), back.LapTime);
            Assert.Null(back.Missing);
            Assert.Null(back.Fallback);
        }
    }
}
