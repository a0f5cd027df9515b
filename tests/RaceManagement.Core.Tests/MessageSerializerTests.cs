/*
 * Round-trips an event-deleted message through the JSON message serializer and expects the same
 * type and id back, while a serialized track, which is not a message, makes deserializing throw
 * ArgumentException.
 */
using System;
using RaceManagement.Core.Infrastructure.PubSub;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using Xunit;

namespace RaceManagement.Core.Tests
{
    public class MessageSerializerTests
    {
        [Fact]
        public void MessagesComeBackAndOtherTypesAreRefused()
        {
            var serializer = new JsonMessageSerializer();

            var message = Assert.IsType<EventDeleted>(serializer.Deserialize(serializer.Serialize(new EventDeleted { EventId = 7 })));

            Assert.Equal(7, message.EventId);
            Assert.Throws<ArgumentException>(() => serializer.Deserialize(serializer.Serialize(new Track { Name = "Home" })));
        }
    }
}
