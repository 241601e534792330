using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jt705DataParser.Tests
{
    // DataParser keeps unfinished bytes in a static field: every test that calls it stays in this one class
    // (run one after another) and leaves nothing held back.
    public class DataParserTests
    {
        const string Report = "7E02000053007000000001007D02000000021314008C0157FB6A06CC628900320190005A26121308300030011F31010AD4015AD5020190FE0400003039FC0103FD0901CC000000123456780C06FFFF00100020F90200050B080131323334353605F27E";

        // one byte of an escaped message: 7D 01 / 7D 02, or any byte but 7D and 7E
        const string Byte = "(?:7D0[12]|(?!7[DE])[0-9A-F]{2})";

        static Result Parse(string hex)
        {
            return JsonConvert.DeserializeObject<Result>(DataParser.receiveData(hex));
        }

        static LocationData Body(Result result)
        {
            return ((JObject)result.DataBody).ToObject<LocationData>();
        }

        // the 0x8001 reply: own flow number (any), the report's flow number, 0200, result 00, XOR check byte
        static void AssertReply(string reply, string escapedFlow)
        {
            Assert.Matches("^7E80010005007000000001" + Byte + Byte + escapedFlow + "020000" + Byte + "7E$", reply);
            byte[] bytes = Common.HexStringToBytes(reply);
            var raw = PacketUtil.unescape(bytes, bytes.Length - 1);
            Assert.Equal(raw.Skip(1).Take(raw.Count - 2).Aggregate(0, (a, b) => a ^ b), raw[raw.Count - 1]);
        }

        [Fact]
        public void LocationReport_BecomesJsonWithReply()
        {
            Result result = Parse(Report);
            LocationData d = Body(result);

            Assert.Equal("7000000001", result.DeviceID);
            Assert.Equal("Location", result.MsgType);
            Assert.Equal(126, d.Index);
            Assert.Equal(83, d.DataLength);
            Assert.Equal(new System.DateTime(2026, 12, 13, 8, 30, 0), d.GpsTime);
            Assert.Equal(-22.54321, d.Latitude, 6);
            Assert.Equal(-114.057865, d.Longitude, 6);
            Assert.Equal(new[] { 1, 40, 90, 50, 31, 10, 90 },
                new[] { d.LocationType, d.Speed, d.Direction, d.Altitude, d.GSMSignal, d.GpsSignal, d.Battery });
            Assert.Equal(4.0, d.Voltage, 6);
            Assert.Equal(12345, d.Mileage);
            Assert.Equal(new[] { 1, 1, 5, 3, 460, 0, 22136, 1 },
                new[] { d.LockStatus, d.BackCover, d.ProtocolVersion, d.FenceId, d.MCC, d.MNC, d.LAC, d.Alarm });
            Assert.Equal(4660, d.CELLID);
            Assert.Equal("x:-1;y:16;z:32", d.Posture);
            Assert.Equal(1, d.LockEvent.Type);
            Assert.Equal("123456", d.LockEvent.Password);
            Assert.Equal(1, d.LockEvent.UnLockStatus);
            Assert.Equal(5, d.LockEvent.FenceId);
            AssertReply(result.ReplyMsg, "007D02");
        }
    }
}
