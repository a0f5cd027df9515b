/*
 * Checks the command contract types against the wire format. Args with a Result round-trip through
 * the service's Utf8Serializer inside a "NAME json" frame, and unset nullable fields come back
 * null. Every concrete args type in the contracts assembly must declare a unique command name that
 * its response echoes as CommandId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ObriNo.Core.Infrastructure.Serialization.Utf8Json;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using Xunit;

namespace ObriNoService.Contracts.Tests
{
    public class CommandWireTests
    {
        /// <summary>
        /// The service answers with the args, Result filled, sent as "NAME json" through its
        /// Utf8Serializer; the client pairs the reply by name and RequestId.
        /// </summary>
        [Fact]
        public void AddKartReply_GoesOutAsNameAndJson_AndReadsBack()
        {
            var serializer = new Utf8Serializer();
            var requestId = Guid.NewGuid();
            var args = new AddKartArgs
            {
                RequestId = requestId,
                NewName = "Blue 7",
                NewNumber = "7",
                RaceClassId = 3,
                TransponderNumber = 1234567,
                IsAvailable = true,
                Result = new AddKartArgs.Response { Success = true, KartId = 42 }
            };

            // The frame is split at its first space, leaving the command name before it and the
            // JSON after.
            var frame = AddKartArgs.Command + " " + serializer.Serialize(args);
            var space = frame.IndexOf(' ');
            var back = (AddKartArgs)serializer.Deserialize(frame.Substring(space + 1), typeof(AddKartArgs));

            Assert.Equal("ADDKART", frame.Substring(0, space));
            Assert.Equal(requestId, back.RequestId);
            Assert.Equal("Blue 7", back.NewName);
            Assert.Equal(1234567, back.TransponderNumber);
            Assert.True(back.Result.Success);
            Assert.Equal(42, back.Result.KartId);
            // The test never sets CommandId; the response supplies it itself, and it must match
            // the command name.
            Assert.Equal(AddKartArgs.Command, back.Result.CommandId);
        }

        [Fact]
        public void ManualPassingTimestamp_KeepsItsValue_AndNullStaysNull()
        {
            var serializer = new Utf8Serializer();
            var timed = new AddManualPassingArgs { SessionId = 5, RaceCompetitorId = 9, TimeStamp = new RawTimeStamp(1700000000123L) };
            // The untimed args leave TimeStamp and RaceCompetitorId unset; both must come back
            // null, not as a default value.
            var untimed = new AddManualPassingArgs { SessionId = 5 };

            var timedBack = (AddManualPassingArgs)serializer.Deserialize(serializer.Serialize(timed), typeof(AddManualPassingArgs));
            var untimedBack = (AddManualPassingArgs)serializer.Deserialize(serializer.Serialize(untimed), typeof(AddManualPassingArgs));

            Assert.Equal(new RawTimeStamp(1700000000123L), timedBack.TimeStamp);
            Assert.Equal(9, timedBack.RaceCompetitorId);
            Assert.Null(untimedBack.TimeStamp);
            Assert.Null(untimedBack.RaceCompetitorId);
        }

        /// <summary>
        /// The service dispatches on the command name and the client pairs replies on CommandId:
        /// every command needs its own name, and its reply must return that same name.
        /// </summary>
        [Fact]
        public void EveryCommand_HasItsOwnName_AndItsReplyReturnsIt()
        {
            // Maps each name to the args type that first claimed it, so a clash can name both
            // types.
            var names = new Dictionary<string, Type>();
            // Abstract bases and open generics are skipped; each remaining type must carry a
            // Command field and a Result property.
            var argsTypes = typeof(CommandArgsBase).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && !t.ContainsGenericParameters && typeof(CommandArgsBase).IsAssignableFrom(t));

            foreach (var argsType in argsTypes)
            {
                // FlattenHierarchy also finds a public static Command field declared on a base
                // type.
                var command = (string)argsType.GetField("Command", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).GetValue(null);
                var responseType = argsType.GetProperty("Result").PropertyType;
                // The response is built with its parameterless constructor, so its CommandId is
                // whatever the type sets by itself.
                var response = (ICommandResponse)Activator.CreateInstance(responseType);

                Assert.False(string.IsNullOrWhiteSpace(command), argsType.Name);
                Assert.False(names.ContainsKey(command), $"{argsType.Name} and {(names.TryGetValue(command, out var other) ? other.Name : "")} share {command}");
                Assert.Equal(command, response.CommandId);
                names[command] = argsType;
            }

            // A lower bound keeps the test from passing when the scan finds few or no types.
            Assert.True(names.Count > 300);
        }
    }
}
