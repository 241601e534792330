/*
 * Checks DataParser.receiveData from hex input to JSON output and back into Result and
 * LocationData. Binary messages are built as hex with header, XOR check byte and escaping, and
 * text commands as the hex of their ASCII bytes. Location chains Frame, Parse and Body, so each
 * test names only the bytes it varies. AssertReply checks the shape and check byte of the 0x8001
 * reply. The parser keeps partial input between calls, so every test either feeds whole messages
 * or finishes what it starts, as the split-read test does.
 */
using System;
using System.Globalization;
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
        /// <summary>
        /// A whole 0x0200 report from device 007000000001 with flow number 007E, which travels
        /// escaped as 007D02, followed by the extra items that the first test reads back.
        /// </summary>
        const string Report = "7E02000053007000000001007D02000000021314008C0157FB6A06CC628900320190005A26121308300030011F31010AD4015AD5020190FE0400003039FC0103FD0901CC000000123456780C06FFFF00100020F90200050B080131323334353605F27E";

        // position, altitude, speed, direction and time of Report
        const string Fix = "0157FB6A06CC628900320190005A261213083000";

        // one byte of an escaped message: 7D 01 / 7D 02, or any byte but 7D and 7E
        const string Byte = "(?:7D0[12]|(?!7[DE])[0-9A-F]{2})";

        static Result Parse(string hex)
        {
            // Only whole messages are passed here; partial input is checked against receiveData
            // directly, since it returns null then.
            return JsonConvert.DeserializeObject<Result>(DataParser.receiveData(hex));
        }

        static LocationData Body(Result result)
        {
            // DataBody is typed object, so Json.NET fills it with a JObject for a nested JSON
            // object, and it is converted again here; only location results have this shape.
            return ((JObject)result.DataBody).ToObject<LocationData>();
        }

        // the 0x8001 reply: own flow number (any), the report's flow number, 0200, result 00, XOR check byte
        static void AssertReply(string reply, string escapedFlow)
        {
            // The reply's own flow number and check byte may each be escaped, hence the Byte
            // pattern; the report's flow number must be passed in already escaped.
            Assert.Matches("^7E80010005007000000001" + Byte + Byte + escapedFlow + "020000" + Byte + "7E$", reply);
            byte[] bytes = Common.HexStringToBytes(reply);
            var raw = PacketUtil.unescape(bytes, bytes.Length - 1);
            // The XOR of the bytes after the first and before the last of the unescaped list must
            // equal its last byte, the check byte.
            Assert.Equal(raw.Skip(1).Take(raw.Count - 2).Aggregate(0, (a, b) => a ^ b), raw[raw.Count - 1]);
        }

        // frames a message for device 007000000001: header, body, XOR check byte, escaped, between 7E flags
        static string Frame(string msgId, string body, string flow = "0001")
        {
            // The length field is the body's byte count, half its hex length, written as four hex
            // digits: the 62-character body in the escaping test gives 001F.
            var raw = Convert.FromHexString(msgId + (body.Length / 2).ToString("X4") + "007000000001" + flow + body).ToList();
            // The check byte is taken before escaping, so it is escaped in turn when it comes out
            // as 7D or 7E.
            raw.Add((byte)raw.Aggregate(0, (a, b) => a ^ b));
            // 7D is tested first and becomes 7D01, and 7E becomes 7D02; flow 7E7D therefore
            // travels as 7D027D01.
            return "7E" + string.Concat(raw.Select(b => b == 0x7D ? "7D01" : b == 0x7E ? "7D02" : b.ToString("X2"))) + "7E";
        }

        // a location report of the given alarm and status flags, position and time as in Report, then the extra items
        static LocationData Location(string alarm, string status, string extras = "")
        {
            // Fix gives every case the same position and time as Report, so only the flag words
            // and extra items change between cases.
            return Body(Parse(Frame("0200", alarm + status + Fix + extras)));
        }

        static string Hex(string text)
        {
            // Text commands reach the parser as the uppercase hex of their ASCII bytes, in the
            // same form as binary frames.
            return Convert.ToHexString(System.Text.Encoding.ASCII.GetBytes(text));
        }

        [Fact]
        public void LocationReport_BecomesJsonWithReply()
        {
            Result result = Parse(Report);
            LocationData d = Body(result);

            Assert.Equal("7000000001", result.DeviceID);
            Assert.Equal("Location", result.MsgType);
            // Index is the flow number 0x007E, read after 7D02 is unescaped.
            Assert.Equal(126, d.Index);
            Assert.Equal(83, d.DataLength);
            Assert.Equal(new DateTime(2026, 12, 13, 8, 30, 0), d.GpsTime);
            Assert.Equal(-22.54321, d.Latitude, 6);
            Assert.Equal(-114.057865, d.Longitude, 6);
            Assert.Equal(new[] { 1, 40, 90, 50, 31, 10, 90 },
                new[] { d.LocationType, d.Speed, d.Direction, d.Altitude, d.GSMSignal, d.GpsSignal, d.Battery });
            Assert.Equal(4.0, d.Voltage, 6);
            Assert.Equal(12345, d.Mileage);
            Assert.Equal(new[] { 1, 0, 1, 19, 5, 3, 460, 0, 22136, 1 },
                new[] { d.LockStatus, d.LockRope, d.BackCover, d.Awaken, d.ProtocolVersion, d.FenceId, d.MCC, d.MNC, d.LAC, d.Alarm });
            Assert.Equal(4660, d.CELLID);
            Assert.Equal("x:-1;y:16;z:32", d.Posture);
            Assert.Equal(1, d.LockEvent.Type);
            Assert.Equal("123456", d.LockEvent.Password);
            Assert.Equal(1, d.LockEvent.UnLockStatus);
            Assert.Equal(5, d.LockEvent.FenceId);
            // The reply must echo that flow number, escaped again.
            AssertReply(result.ReplyMsg, "007D02");

            // the device's time is read the same on a host whose culture has another calendar
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The Thai culture uses the Buddhist calendar, so any parse or format of GpsTime
            // through the current culture would shift the year.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                Assert.Equal(d.GpsTime, Body(Parse(Report)).GpsTime);
            }
            finally
            {
                // Restored in finally so that tests run afterwards on this thread don't inherit
                // the changed culture.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void OtherMessage_IsHeartbeat()
        {
            // Message id 0002 with an empty body: the reply is null here, whereas text commands
            // get an empty string.
            Result result = Parse(Frame("0002", ""));

            Assert.Equal("7000000001", result.DeviceID);
            Assert.Equal("heartbeat", result.MsgType);
            Assert.Null(result.ReplyMsg);
        }

        [Fact]
        public void TimeCommand_GetsUtcTimeReply()
        {
            Result result = Parse(Hex("(7000000001,1,001,BASE,2,TIME)"));

            Assert.Equal("7000000001", result.DeviceID);
            // MsgType joins the fourth and fifth fields, BASE and 2.
            Assert.Equal("BASE2", result.MsgType);
            Assert.Equal("(7000000001,1,001,BASE,2,TIME)", result.DataBody);
            Assert.Matches(@"^\(7000000001,1,001,BASE,2,\d{14}\)$", result.ReplyMsg);
            // The first 25 characters repeat the command's first five fields and their commas, so
            // the 14-digit time starts at index 25.
            DateTime time = DateTime.ParseExact(result.ReplyMsg.Substring(25, 14), "yyyyMMddHHmmss", null);
            // A window of 60 seconds either way shows that the time sent back is UTC, whatever the
            // host's time zone.
            Assert.InRange((DateTime.UtcNow - time).TotalSeconds, -60, 60);
        }

        [Fact]
        public void OtherCommands_GetNoReply_AndShortOnesGiveNull()
        {
            Assert.Equal("", Parse(Hex("(7000000001,1,001,BASE,2,VER)")).ReplyMsg);
            Result other = Parse(Hex("(7000000001,1,001,WLNET,5,1)"));
            Assert.Equal("WLNET5", other.MsgType);
            Assert.Equal("", other.ReplyMsg);
            // A command with five fields and no sixth makes receiveData return null instead of a
            // result.
            Assert.Null(DataParser.receiveData(Hex("(7000000001,1,001,BASE,2)")));
        }

        [Fact]
        public void DataSplitAcrossReads_IsHeldUntilComplete()
        {
            // The first 30 bytes of Report give null and are kept; the remaining bytes complete
            // the message on the next call.
            Assert.Null(DataParser.receiveData(Report.Substring(0, 60)));
            Assert.Equal(126, Body(Parse(Report.Substring(60))).Index);

            string first = Hex("(7000000001,1,001,BASE,2,TIME)"), second = Hex("(7000000002,1,002,WLNET,5,1)");
            Assert.Null(DataParser.receiveData(first.Substring(0, 20)));
            // The rest of the first command plus the start of the second yields the first result,
            // and the second's 10 bytes carry over to the next call.
            Assert.Equal("7000000001", Parse(first.Substring(20) + second.Substring(0, 20)).DeviceID);
            // Completing the second command leaves nothing held back, as the class rule requires.
            Assert.Equal("7000000002", Parse(second.Substring(20)).DeviceID);
        }

        [Fact]
        public void HexStrToAsciiString_UnescapesOnlyWhenAsked()
        {
            // With true, each pair led by 3D is read as one escaped character, so 3D11 becomes a
            // comma; with false, each byte maps straight to its ASCII character, so 3D11 stays '='
            // followed by control character 0x11.
            Assert.Equal("(a=b,c)", Common.HexStrToAsciiString("3D14613D00623D11633D15", true));
            Assert.Equal("(a=\u0011", Common.HexStrToAsciiString("28613D11", false));
        }

        [Fact]
        public void Escaping_ReadsBack7DAndEscapesTheReply()
        {
            // Frame escapes both the 7E7D flow number and the GSM item's value 7D, so the parser
            // has to unescape inside the header and the body alike.
            Result result = Parse(Frame("0200", "0000000000000000" + Fix + "30017D", "7E7D"));

            Assert.Equal(0x7E7D, Body(result).Index);
            Assert.Equal(0x7D, Body(result).GSMSignal);
            AssertReply(result.ReplyMsg, "7D027D01");
        }

        [Theory]
        [InlineData("00070082", "00140044", 1, 1, -1, 1, 1, 0)]
        [InlineData("00070080", "0020004A", 2, 1, 1, -1, 1, 1)]
        [InlineData("00070000", "00000040", 3, 2, 1, 1, 0, 0)]
        [InlineData("00060000", "00000000", 4, 0, 1, 1, 0, 0)]
        [InlineData("00040000", "00000000", 5, 0, 1, 1, 0, 0)]
        [InlineData("00000000", "00000000", -1, 0, 1, 1, 0, 0)]
        public void StatusAndAlarmBits(string alarm, string status, int expectedAlarm, int locationType, int latSign, int lngSign, int lockStatus, int lockRope)
        {
            // The coordinate magnitudes come from Fix, so only their signs follow the status word;
            // the last row, with no flags set, gives Alarm -1 and positive coordinates.
            LocationData d = Location(alarm, status);

            Assert.Equal(expectedAlarm, d.Alarm);
            Assert.Equal(locationType, d.LocationType);
            Assert.Equal(latSign * 22.54321, d.Latitude, 6);
            Assert.Equal(lngSign * 114.057865, d.Longitude, 6);
            Assert.Equal(lockStatus, d.LockStatus);
            Assert.Equal(lockRope, d.LockRope);
        }

        [Theory]
        [InlineData("0B0801313233343536FF", "123456", null, 0, -1)]
        [InlineData("0B081F31323334353696", "123456", null, 1, -1)]
        [InlineData("0B0706313233343536", "123456", null, 0, -1)]
        [InlineData("0B06220000000107", null, "0000000001", 1, 7)]
        [InlineData("0B052300000001", null, "0000000001", 0, -1)]
        public void LockEvent_FieldsAfterTheType(string item, string password, string cardNo, int unLockStatus, int fenceId)
        {
            // Item 0B carries a length byte, then the event type and its fields; fields a row
            // doesn't supply come back as null, 0 or -1, and the theory checks those too.
            LockEvent e = Location("00000000", "00000000", item).LockEvent;

            Assert.Equal(password, e.Password);
            Assert.Equal(cardNo, e.CardNo);
            Assert.Equal(unLockStatus, e.UnLockStatus);
            Assert.Equal(fenceId, e.FenceId);
        }

        [Fact]
        public void ExtraItems_TooLongStopsParsing_TooShortIsSkipped()
        {
            // The 30 item gives GSMSignal 31; then D4 claims 0x0A bytes where only one remains, so
            // reading stops and Battery keeps its default 0.
            LocationData pastBody = Location("00000000", "00000000", "30011FD40A5A");
            Assert.Equal(31, pastBody.GSMSignal);
            Assert.Equal(0, pastBody.Battery);

            // D5 with a single byte is too short for a voltage, which takes two bytes in Report
            // (0190 gives 4.0); the item is skipped, and the 30 item after it is still read.
            LocationData tooShort = Location("00000000", "00000000", "D5010530011F");
            Assert.Equal(0, tooShort.Voltage);
            Assert.Equal(31, tooShort.GSMSignal);
        }
    }
}
