/*
 * Round-trips messaging types through JsonEngine. A message part is wrapped in
 * SerializedMessagePart, whose JSON carries a type tag such as Defs.1 and the part's own JSON as a
 * string Body. GetMessagePart then rebuilds the typed part from that tag. The tests also pin the
 * short wire property names, the text form shared by MessagingDateTime and NullableDateTime, and
 * how DevicePeriod numbers and steps its intervals.
 */
using Garbedor.Infra.Shared;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.Shared.Messaging;
using Xunit;

namespace Garbedor.Tests
{
    public class MessagingTests
    {
        [Fact]
        public void DefsRoundTripThroughSerializedMessagePart()
        {
            var sensorId = Guid.NewGuid();
            var defs = new Defs
            {
                ReloadSensors = true,
                Devices = new List<DeviceDef> { new DeviceDef { DeviceId = Guid.NewGuid(), SampleFrequency = 60, Address = "127.0.0.1" } },
                Sensors = new List<SensorDef> { new SensorDef { SensorId = sensorId, SamplePeriod = 10, IsActive = true } },
            };

            var json = JsonEngine.ToJson(new SerializedMessagePart(defs));
            // The tag is the type name and its version joined by a dot; Defs serializes as version
            // 1.
            Assert.Contains("\"T\":\"Defs.1\"", json);

            // Body holds the part's own JSON as a string, so its short wire names can be checked
            // before any typed read.
            var body = JsonEngine.FromJson<SerializedMessagePart>(json).Body;
            Assert.Contains("\"RS\":true", body);
            Assert.Contains("\"A\":\"127.0.0.1\"", body);

            var back = (Defs)JsonEngine.FromJson<SerializedMessagePart>(json).GetMessagePart();
            Assert.True(back.ReloadSensors);
            Assert.Equal("127.0.0.1", back.Devices[0].Address);
            Assert.Equal(sensorId, back.Sensors[0].SensorId);
        }

        [Fact]
        public void DeviceResultPartAndEnumsRoundTrip()
        {
            var sensorId = Guid.NewGuid();
            var at = new DateTime(2026, 12, 10, 8, 30, 15, DateTimeKind.Utc);
            // With a 60 s interval and offset 0, the period number counts whole intervals since
            // the hour: at 08:30:15 that is (30·60 + 15) / 60 = 30, as asserted below.
            var part = new DeviceResultPart
            {
                DeviceId = Guid.NewGuid(),
                Period = DevicePeriod.Create(at, 60, 0),
                Results = new Dictionary<Guid, string> { { sensorId, "{}" } },
                Statuses = new Dictionary<Guid, StatusInPeriod>
                {
                    { sensorId, new StatusInPeriod { StatusChanges = new List<StatusChange> { new StatusChange { NewStatus = new StatusInfo { Status = "OK" }, Timestamp = new MessagingDateTime(at) } } } }
                },
            };

            // A list of parts serializes as one JSON array in which each element keeps its own
            // tag. The enum status is written by name, not by number.
            var json = JsonEngine.ToJson(new List<SerializedMessagePart> { new SerializedMessagePart(part), new SerializedMessagePart(new AgentStatusChange { Status = AgentStatus.stopped }) });
            var parts = JsonEngine.FromJson<List<SerializedMessagePart>>(json);

            Assert.Equal(MessagePartType.NameValue.DeviceResult, parts[0].Type.Name);
            Assert.Equal(1, parts[0].Type.Version);
            var back = (DeviceResultPart)parts[0].GetMessagePart();
            Assert.Equal(30, back.Period.Period);
            Assert.Equal(at, back.Statuses[sensorId].StatusChanges[0].Timestamp.ToDateTime());
            Assert.Contains("\"S\":\"stopped\"", parts[1].Body);
            Assert.Equal(AgentStatus.stopped, ((AgentStatusChange)parts[1].GetMessagePart()).Status);
            // A bare enum and a bare int also survive JsonEngine outside any message part.
            Assert.Equal((AgentStatus.stopped, 42), (JsonEngine.FromJson<AgentStatus>(JsonEngine.ToJson(AgentStatus.stopped)), JsonEngine.FromJson<int>(JsonEngine.ToJson(42)))); // bare values
            // Parse rejects a tag whose name is not a known MessagePartType with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => MessagePartType.Parse("Unknown.1"));
        }

        [Fact]
        public void MessagingDateTimeRoundTripsThroughNullableDateTime()
        {
            var at = new DateTime(2026, 12, 10, 23, 59, 58, 123, DateTimeKind.Utc);
            // The milliseconds must survive. NullableDateTime parses the same text and formats it
            // back unchanged, and MessagingDateTime parses it back as a UTC DateTime.
            var text = MessagingDateTime.FormatDateTime(at);

            var nullable = NullableDateTime.Parse(text);
            Assert.Equal(at, nullable.Value);
            Assert.Equal(text, nullable.ToString());

            var back = MessagingDateTime.Parse(nullable.ToString()).ToDateTime();
            Assert.Equal(DateTimeKind.Utc, back.Kind);
            Assert.Equal(at, back);
            // MessagingDateTime instances compare by their time value.
            Assert.True(new MessagingDateTime(at) < new MessagingDateTime(at.AddSeconds(1)));
        }

        [Fact]
        public void DevicePeriodCrossesTheHourAndRejectsZeroInterval()
        {
            // Half a minute before the hour turns: 3570 s into the hour / 60 gives period 59, the
            // last one. Next rolls over to period 0 of the following hour, here across the year
            // boundary.
            var period = DevicePeriod.Create(new DateTime(2026, 12, 31, 23, 59, 30, DateTimeKind.Utc), 60, 0);
            Assert.Equal(59, period.Period);

            var next = period.Next;
            Assert.Equal(new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc), next.GetStartTimeUtc());
            Assert.Equal(0, next.Period);
            Assert.Equal(period.GetEndTimeUtc(), next.GetStartTimeUtc());
            Assert.Equal(period.GetStartTimeUtc(), next.Previous.GetStartTimeUtc());

            // An interval of 0 is refused outright instead of producing a period.
            Assert.Throws<ArgumentOutOfRangeException>(() => DevicePeriod.Create(DateTime.UtcNow, 0, 0));
        }
    }
}
