/*
 * Decodes binary frames and builds replies to them. decodePacket locates the closing 0x7E flag and
 * unescapes the frame, after which DataParser reads the header and passes the body to
 * parseLocationBody. That method reads a fixed 28-byte block of big-endian fields and hands any
 * following bytes to parseExtraInfo, which reads them as id/length/value items that fill a
 * LocationData. replyBinaryMessage assembles an acknowledgment frame with the XOR check byte and
 * escaping from Common, and replyBASE2Message answers a time request with the current UTC time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jt705DataParser
{
    public class PacketUtil
    {
        /// <summary>
        /// 反转义
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static byte[] decodePacket(byte[] bytes)
        {
            //计算校验
            byte[] bytesAfterFlag = bytes.Skip(1).Take(bytes.Length - 1).ToArray();
            // The opening flag is skipped so the search finds the closing flag; protocolEnd is its
            // index in the shortened array, one less than its index in bytes.
            int protocolEnd = Common.BytesIndexOf(bytesAfterFlag, 0x7e);

            // -1 means no closing flag yet and 0 means an empty frame; both return null so the
            // caller buffers the input.
            if (protocolEnd <= 0)
            {
                return null;
            }
            // Unescaping bytes 0 to protocolEnd - 1 keeps the opening flag and leaves out both the
            // byte just before the closing flag (the check byte) and the flag itself; e.g. 7E A B
            // C 7E gives protocolEnd 3 and output 7E A B.
            return unescape(bytes, protocolEnd).ToArray();
        }



        /// <summary>
        /// 反转移解码
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="bodyLen"></param>
        public static List<byte> unescape(byte[] bytes, int bodyLen)
        {
            // bodyLen counts escaped input bytes, not output bytes.
            int index = 0;
            List<byte> buf = new List<byte>();
            while (index < bodyLen)
            {
                byte data = bytes[index];
                if (data == 0x7D)
                {
                    // 7D 01 yields 0x7D and 7D 02 yields 0x7E; any other byte after 0x7D is copied
                    // through along with it. Every pair consumes two input bytes, so a 0x7D at
                    // bodyLen - 1 also reads the byte at bodyLen.
                    byte first = bytes[index + 1];
                    if (first == 0x01)
                    {
                        buf.Add(0x7d);
                    }
                    else if (first == 0x02)
                    {
                        buf.Add(0x7e);
                    }
                    else
                    {
                        buf.Add(data);
                        buf.Add(first);
                    }
                    index += 2;
                    continue;
                }
                buf.Add(data);
                index++;
            }
            return buf;
        }

        /// <summary>
        /// 解析位置消息包
        /// </summary>
        /// <param name="msgBodyBuf"></param>
        public static LocationData parseLocationBody(byte[] msgBodyBuf)
        {
            LocationData location = new LocationData();

            // The body needs at least 28 bytes: 0–3 alarm flags, 4–7 status flags, 8–11 latitude
            // and 12–15 longitude in millionths of a degree, 16–17 altitude, 18–19 speed in
            // tenths, 20–21 direction and 22–27 packed-decimal time; shorter input makes these
            // reads throw. For example latitude 0x0157A0C0 is 22520000, which gives 22.52.
            uint alarmFlag = Common.SwapUInt32(BitConverter.ToUInt32(msgBodyBuf, 0));
            uint statusFlag = Common.SwapUInt32(BitConverter.ToUInt32(msgBodyBuf, 4));
            double lat = Common.SwapUInt32(BitConverter.ToUInt32(msgBodyBuf, 8)) * 1.0E-6;
            double lng = Common.SwapUInt32(BitConverter.ToUInt32(msgBodyBuf, 12)) * 1.0E-6;
            int altitude = Common.SwapUInt16(BitConverter.ToUInt16(msgBodyBuf, 16));
            double speed = Common.SwapUInt16(BitConverter.ToUInt16(msgBodyBuf, 18)) * 0.1;
            int direction = Common.SwapUInt16(BitConverter.ToUInt16(msgBodyBuf, 20));
            DateTime time = Common.GetDataTime(msgBodyBuf.Skip(22).Take(6).ToArray());
            //解析坐标
            if (Common.getBitValue(statusFlag, 2) == 1)
            {
                // Status bit 2 negates the latitude, and bit 3 negates the longitude below.
                lat = -lat;
            }
            if (Common.getBitValue(statusFlag, 3) == 1)
            {
                lng = -lng;
            }

            // The type falls through bits 18, 1 and 6: bit 18 or bit 1 gives 1, otherwise bit 6
            // gives 2, otherwise 0. Status 0x40, with only bit 6 set, gives 2; 3 and 4 are never
            // produced here.
            int locationType = Common.getBitValue(statusFlag, 18);
            if (locationType == 0)
            {
                locationType = Common.getBitValue(statusFlag, 1);
            }
            if (locationType == 0)
            {
                locationType = Common.getBitValue(statusFlag, 6) > 0 ? 2 : 0;
            }
            int signalLockStatus = Common.getBitValue(statusFlag, 20);
            int signalLockRopeStatus = Common.getBitValue(statusFlag, 21);

            int LockStatus = 0;
            // LockStatus is 1 if either bit 20 or bit 21 is set, while LockRope reports bit 21
            // alone.
            if (signalLockStatus == 1 || signalLockRopeStatus == 1)
            {
                LockStatus = 1;
            }
            int backCoverStatus = Common.getBitValue(statusFlag, 7);

            // The top byte of the status flags is stored as Awaken.
            long awaken = (statusFlag >> 24) & 0xFF;//终端唤醒方式(00:间隔唤醒13:短信唤醒 FF:充电唤醒)

            int alarm = parseAlarm(alarmFlag);
            
            //body
            location.GpsTime = time;
            location.Latitude = lat;
            location.Longitude = lng;
            location.LocationType = locationType;
            // Speed is truncated, e.g. raw 123 gives 12.3 and then 12.
            location.Speed = (int)speed;
            location.Direction = direction;
            location.Altitude = altitude;
            location.LockStatus = LockStatus;
            location.LockRope = signalLockRopeStatus;
            location.Alarm = alarm;
            location.BackCover = backCoverStatus;
            location.Awaken = (int)awaken;
            // Any bytes after the fixed 28 are optional extra items.
            if (msgBodyBuf.Length > 28)
            {
                byte[] extraBytes = msgBodyBuf.Skip(28).Take(msgBodyBuf.Length - 28).ToArray();
                parseExtraInfo(extraBytes, location);
            }
            return location;
        }

        /// <summary>
        /// 解析附加信息
        /// <para>附加信息ID占1字节</para>
        /// <para>附加信息长度占1字节</para>
        /// </summary>
        /// <param name="msgBody"></param>
        /// <returns></returns>
        private static void parseExtraInfo(byte[] msgBody, LocationData location)
        {
            byte[] singleBytes = null;
            // Each item is id, length, value. The loop needs two bytes for a header and stops when
            // a declared length exceeds what remains, dropping the rest. Unknown ids are skipped
            // and a repeated id overwrites the earlier value; e.g. 30 01 1F sets GSMSignal to 31.
            while (msgBody.Length > 1)
            {
                int extraId = msgBody[0];
                int extraLen = msgBody[1];
                if ((msgBody.Length - 2) < extraLen)
                {
                    return;
                }
                singleBytes = msgBody.Skip(2).Take(extraLen).ToArray();
                msgBody = msgBody.Skip(2 + extraLen).Take(msgBody.Length - (2 + extraLen)).ToArray();
                switch (extraId)
                {
                    case 0x0B://ID&CardNo
                        if (singleBytes.Length < 1)
                        {
                            break;
                        }
                        LockEvent lockEvent = new LockEvent();
                        // The first value byte is the operation type; types outside the branches
                        // below set only Type.
                        int optType = singleBytes[0];
                        lockEvent.Type = optType;
                        if (optType == 1 || optType == 2 || optType == 3 || optType == 5 || optType == 30 || optType == 31)
                        {
                            // Bytes 1–6 are read as ASCII password text. Byte 7, when present, is
                            // 255 for UnLockStatus 0 and otherwise gives UnLockStatus 1, with
                            // values 1–99 also stored as FenceId; e.g. 12 sets FenceId 12, while 0
                            // leaves FenceId at -1.
                            byte[] passwordBytes = singleBytes.Skip(1).Take(6).ToArray();
                            string password = Common.ByteToASCII(passwordBytes);
                            lockEvent.Password = password;
                            if (singleBytes.Length > 7)
                            {
                                int unLockStatus = singleBytes[7];
                                if (unLockStatus == 255)
                                {
                                    lockEvent.UnLockStatus = 0;
                                }
                                else
                                {
                                    if (unLockStatus > 0 && unLockStatus < 100)
                                    {
                                        lockEvent.FenceId = unLockStatus;
                                    }
                                    lockEvent.UnLockStatus = 1;
                                }
                            }
                        }
                        //密码操作
                        else if (optType == 6 || optType == 7 || optType == 8 || optType == 16 || optType == 17 || optType == 24 || optType == 25 || optType == 32 || optType == 40 || optType == 41)
                        {
                            // These types carry only the password bytes and always leave
                            // UnLockStatus 0.
                            byte[] passwordBytes = singleBytes.Skip(1).Take(6).ToArray();
                            string password = Common.ByteToASCII(passwordBytes);
                            lockEvent.Password = password; 
                            lockEvent.UnLockStatus = 0;
                        }
                        else if (optType == 34 && singleBytes.Length >= 5) //开锁成功
                        {
                            // Bytes 1–4 are a big-endian card number padded to ten digits, e.g.
                            // 123456 gives "0000123456"; zero leaves CardNo null. Byte 5 follows
                            // the same 255 and 1–99 rule as byte 7 above.
                            uint uintID = Common.SwapUInt32(BitConverter.ToUInt32(singleBytes, 1));
                            if (uintID != 0)
                            {
                                lockEvent.CardNo = uintID.ToString().PadLeft(10, '0');
                            }
                            if (singleBytes.Length > 5)
                            {
                                int unLockStatus = singleBytes[5];
                                if (unLockStatus == 255)
                                {
                                    lockEvent.UnLockStatus = 0;
                                }
                                else
                                {
                                    if (unLockStatus > 0 && unLockStatus < 100)
                                    {
                                        lockEvent.FenceId = unLockStatus;
                                    }
                                    lockEvent.UnLockStatus = 1;
                                }
                            }
                        }
                        //关锁成功
                        else if ((optType == 35 || optType == 42 || optType == 43) && singleBytes.Length >= 5)
                        {
                            // Closing events read only the card number, with the same padding and
                            // zero rule.
                            uint uintID = Common.SwapUInt32(BitConverter.ToUInt32(singleBytes, 1));
                            if (uintID != 0)
                            {
                                lockEvent.CardNo = uintID.ToString().PadLeft(10, '0');
                            }
                        }
                        location.LockEvent = lockEvent;
                        break;
                    case 0x0C://Posture
                        if (singleBytes.Length < 6)
                        {
                            break;
                        }
                        int x = Common.SwapUInt16(BitConverter.ToUInt16(singleBytes, 0));
                        int y = Common.SwapUInt16(BitConverter.ToUInt16(singleBytes, 2));
                        int z = Common.SwapUInt16(BitConverter.ToUInt16(singleBytes, 4));
                        // Values above 32768 are taken as 16-bit two's complement, e.g. 0xFFFE
                        // gives -2, while exactly 32768 stays positive.
                        x =  x > 32768 ? x - 65536 : x;
                        y = y > 32768 ? y - 65536 : y;
                        z = z > 32768 ? z - 65536 : z;
                        location.Posture = string.Format("x:{0};y:{1};z:{2}", x, y, z);
                        break;
                    case 0x30://GSM信号
                        if (singleBytes.Length < 1)
                        {
                            break;
                        }
                        int gsmSignal = singleBytes[0];
                        location.GSMSignal = gsmSignal;
                        break;
                    case 0x31://GPS信号
                        if (singleBytes.Length < 1)
                        {
                            break;
                        }
                        int gpsSignal = singleBytes[0];
                        location.GpsSignal = gpsSignal;
                        break;
                    case 0xD4://电池电量
                        if (singleBytes.Length < 1)
                        {
                            break;
                        }
                        int battery = singleBytes[0];
                        location.Battery = battery;
                        break;
                    case 0xD5://锁体电压
                        if (singleBytes.Length < 2)
                        {
                            break;
                        }
                        int voltage = Common.SwapUInt16(BitConverter.ToUInt16(singleBytes, 0));
                        // Voltage is in hundredths, e.g. raw 370 gives 3.70.
                        location.Voltage = voltage * 0.01;
                        break;
                    case 0xF9://wifi版本
                        if (singleBytes.Length < 2)
                        {
                            break;
                        }
                        int wifiVersion = Common.SwapUInt16(BitConverter.ToUInt16(singleBytes, 0));
                        location.ProtocolVersion = wifiVersion;
                        break;
                    case 0xFD://基站数据
                        if (singleBytes.Length < 9)
                        {
                            break;
                        }
                        // The nine-byte value holds MCC in bytes 0–1, MNC in byte 2, cell id in
                        // bytes 3–6 and LAC in bytes 7–8, all big-endian.
                        int MCC = Common.SwapUInt16(BitConverter.ToUInt16(singleBytes, 0));
                        location.MCC = MCC;
                        int MNC = singleBytes[2];
                        location.MNC = MNC;
                        long cellId = Common.SwapUInt32(BitConverter.ToUInt32(singleBytes, 3));
                        location.CELLID = cellId;
                        //LAC 区域码.页面中查看为16进制
                        int LAC = Common.SwapUInt16(BitConverter.ToUInt16(singleBytes, 7));
                        location.LAC = LAC;
                        break;
                    case 0xFC://当前围栏号
                        if (singleBytes.Length < 1)
                        {
                            break;
                        }
                        int fenceId = singleBytes[0];
                        location.FenceId = fenceId;
                        break;
                    case 0xFE://里程
                        if (singleBytes.Length < 4)
                        {
                            break;
                        }
                        // Mileage is stored as the raw 32-bit count with no scaling.
                        UInt32 mileage = Common.SwapUInt32(BitConverter.ToUInt32(singleBytes, 0));
                        location.Mileage = mileage;
                        break;
                }
            }
        }

        private static double parseTemperature(int temperatureInt)
        {
            // 65535 is reported as -1000.
            if (temperatureInt == 65535)
            {
                return -1000;
            }
            // The low 12 bits, with bit 11 extended as a sign, are tenths of a degree, and any set
            // bit among the top four flips the sign; e.g. 0x0064 gives 10.0 and 0x1064 gives
            // -10.0.
            double temperature = ((short)(temperatureInt << 4) >> 4) * 0.1;
            if (temperatureInt >> 12 > 0)
            {
                temperature = -temperature;
            }
            return temperature;
        }

        //回复通用终端应答消息
        public static string replyBinaryMessage(byte[] terminalNumArr, int msgFlowId)
        {
            // The body is the 5 bytes that attribute 0005 declares: echoed flow number (2), the
            // answered message id 0x0200 (2) and result 0 (1).
            List<byte> bytetArr = new List<byte>();

            //消息ID
            bytetArr.AddRange(Common.HexStringToBytes("8001"));
            //消息体属性
            bytetArr.AddRange(Common.HexStringToBytes("0005"));
            //数据区
            bytetArr.AddRange(terminalNumArr);
            //流水号
            bytetArr.AddRange(Common.ShortToBytes(Common.RandomNumber(0, 65534)));
            //数据区
            bytetArr.AddRange(Common.ShortToBytes((short)msgFlowId));
            // After the echoed flow number, 0x0200 names the message being answered, and the 0x00
            // that follows is the result byte.
            bytetArr.AddRange(Common.HexStringToBytes("0200"));
            bytetArr.Add(0x00);
            //校验码
            bytetArr.Add(Common.xor(bytetArr));
            // Escaping also covers the check byte; the 0x7E flags are then added unescaped and the
            // frame is returned as hex text.
            byte[] outBytes = Common.escape(bytetArr);
            List<byte> outlist = new List<byte>();
            outlist.Add(0x7e);
            outlist.AddRange(outBytes);
            outlist.Add(0x7e);
            return Common.ByteToHexStr(outlist.ToArray());
        }

        public static string replyBASE2Message(string[] itemList)
        {
            try
            {
                // Repeats the first five request fields and appends the current UTC time as
                // yyyyMMddHHmmss inside parentheses; an array with fewer than five items throws
                // inside the try and yields an empty string.
                string cmd = string.Format("({0},{1},{2},{3},{4},{5})",itemList[0],itemList[1],itemList[2],itemList[3],itemList[4], DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                return cmd;
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static int parseAlarm(long alarmFlag)
        {
            // Bits are checked in the order 1, 7, 16, 17, 18 and the first set one wins, mapping
            // to 1–5; none set gives -1. For example, bits 7 and 16 both set give 2.
            int alarm = -1;
            if (Common.getBitValue(alarmFlag, 1) == 1)
            {
                alarm = (int)AlarmTypeEnum.ALARM_1;
            }
            else if (Common.getBitValue(alarmFlag, 7) == 1)
            {
                alarm = (int)AlarmTypeEnum.ALARM_2;
            }
            else if (Common.getBitValue(alarmFlag, 16) == 1)
            {
                alarm = (int)AlarmTypeEnum.ALARM_3;
            }
            else if (Common.getBitValue(alarmFlag, 17) == 1)
            {
                alarm = (int)AlarmTypeEnum.ALARM_4;
            }
            else if (Common.getBitValue(alarmFlag, 18) == 1)
            {
                alarm = (int)AlarmTypeEnum.ALARM_5;
            }

            return alarm;
        }
    }

    public enum AlarmTypeEnum
    {
        /// <summary>
        /// The following members take 2 to 5 in order, matching the results of parseAlarm.
        /// </summary>
        ALARM_1 = 1,
        ALARM_2,
        ALARM_3,
        ALARM_4,
        ALARM_5
    }
}
