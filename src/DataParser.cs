/*
 * Takes raw device input as hex text or bytes, finds where a frame starts and turns it into a
 * JSON-serialized Result. A 0x7E byte starts a binary frame that goes to parserLocation and
 * PacketUtil, and a '(' byte (0x28) starts a text command that goes to parserCommand; bytes before
 * the first such marker are dropped. An incomplete frame is held in the static endbytes and
 * prefixed to the next call's input, so chunks must be passed in arrival order, and this buffer is
 * shared by every caller of the class.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Jt705DataParser
{
    public class DataParser
    {
        /// <summary>
        /// Leftover bytes from the previous call: a binary frame with no closing 0x7E, a command
        /// with no ')' yet, or the bytes after a command's ')'.
        /// </summary>
        private static byte[] endbytes = null;

        /// <summary>
        /// 接收解析数据
        /// </summary>
        /// <param name="strData"></param>
        public static string receiveData(string strData)
        {
            byte[] Data = Common.HexStringToBytes(strData);
            return receiveData(Data);
        }
        /// <summary>
        /// 接收解析数据
        /// </summary>
        /// <param name="bytes"></param>
        public static string receiveData(byte[] bytes)
        {
            byte[] sByte = null;
            // The buffer is cleared once merged, so only the parsers below can refill it.
            if (endbytes != null && endbytes.Length > 0)
            {
                sByte = Common.CombineBytes(endbytes, bytes);
                endbytes = null;
            }
            else
            {
                sByte = bytes;
            }
            int startLength = 0;
            byte[] bodybyte = null;
            // Only the first marker decides the frame type; if neither marker appears, null is
            // returned and the input is not kept.
            foreach (byte item in sByte)
            {
                if (item == 0x7e)
                {
                    //报告
                    bodybyte = sByte.Skip(startLength).Take(sByte.Length - startLength).ToArray();
                    return parserLocation(bodybyte);
                }
                else if (item == 0x28)
                {
                    //报文命令
                    bodybyte = sByte.Skip(startLength).Take(sByte.Length - startLength).ToArray();
                    return parserCommand(bodybyte);
                }
                startLength++;
            }
            return null;
        }

        /// <summary>
        /// 解析终端位置数据
        /// </summary>
        /// <param name="bytes"></param>
        private static string parserLocation(byte[] bytes)
        {
            //反转义
            var buff = PacketUtil.decodePacket(bytes);
            // Null means the closing flag has not arrived, so the whole frame from its opening
            // 0x7E is kept for the next call.
            if (buff == null)
            {
                endbytes = bytes;
                return null;
            }
            else
            {
                Result resultData = new Result();

                // The unescaped buffer still starts with the 0x7E flag, so the fields sit at
                // offsets 1–2 message id, 3–4 attributes, 5–10 device id, 11–12 flow number and 13
                // onward the body, all big-endian.
                int msgId = Common.SwapUInt16(BitConverter.ToUInt16(buff, 1));
                int bodyAttr = Common.SwapUInt16(BitConverter.ToUInt16(buff, 3));
                // The low 10 bits give the body length, e.g. attributes 0x0025 give 37 bytes.
                int bodyLen = bodyAttr & 0x3ff;
                byte[] idBytes = buff.Skip(5).Take(6).ToArray();
                // Hex text of the six id bytes with leading zeros removed, e.g. 00 00 12 34 56 78
                // gives "12345678".
                string strIdBytes = Common.ByteToHexStr(idBytes).TrimStart('0');
                resultData.DeviceID = strIdBytes;

                int msgFlowId = Common.SwapUInt16(BitConverter.ToUInt16(buff, 11));
                byte[] msgBodyBuf = buff.Skip(13).Take(bodyLen).ToArray();

                // Only 0x0200 is parsed as a location and acknowledged; any other id is reported
                // as heartbeat with no body or reply.
                if (msgId == 0x200)
                {
                    LocationData location = PacketUtil.parseLocationBody(msgBodyBuf);
                    location.Index = msgFlowId;
                    location.DataLength = bodyLen;
                    resultData.MsgType = "Location";
                    resultData.DataBody = location;
                    //回复绑定消息
                    string replyBinaryMessage = PacketUtil.replyBinaryMessage(idBytes, msgFlowId);
                    resultData.ReplyMsg = replyBinaryMessage;
                }
                else
                {
                    resultData.MsgType = "heartbeat";
                }
                string json = JsonConvert.SerializeObject(resultData);
                return json;
            }
        }
        /// <summary>
        /// 解析报文命令内容
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private static string parserCommand(byte[] bytes)
        {
            Result resultData = new Result();
            byte[] cmdBytes = null;
            // The index of the first ')' plus one is the command length including it; when there
            // is no ')' the result is 0.
            int cmdlen = Common.BytesIndexOf(bytes, 0x29) + 1;//如果找到最后一个指令
            if (cmdlen > 0)
            {
                if (bytes.Length > cmdlen)
                {
                    // Bytes after the ')' are kept so the next call can finish the following
                    // command.
                    endbytes = bytes.Skip(cmdlen).Take(bytes.Length - cmdlen).ToArray();
                }
                cmdBytes = bytes.Take(cmdlen).ToArray();
            }
            else
            {
                endbytes = bytes;
            }
            if (cmdBytes != null && cmdBytes.Length > 0)
            {
                //解析之后的命令
                string reciveCMD = Common.ByteToASCII(cmdBytes);
                // Parentheses are removed and fields are split on commas. Field 0 is the device id
                // and fields 3 and 4 joined form the command name, so fewer than six fields yields
                // null.
                string[] itemList = reciveCMD.Replace("(", "").Replace(")", "").Split(',');
                resultData.DeviceID = itemList[0];
                string cmd = string.Empty;
                if (itemList.Length > 5)
                {
                    cmd = itemList[3] + itemList[4];
                }
                else
                {
                    return null;
                }
                resultData.MsgType = cmd;
                resultData.DataBody = reciveCMD;
                string reCmd = string.Empty;
                // Only a BASE2 command whose sixth field is TIME, in any case, gets a reply; other
                // commands return an empty ReplyMsg.
                if (cmd.Equals("BASE2")) 
                {
                    if (itemList[5].ToUpper().Equals("TIME"))//校时
                    {
                        reCmd = PacketUtil.replyBASE2Message(itemList);  //校时处理
                    }
                }
                resultData.ReplyMsg = reCmd;

                string json = JsonConvert.SerializeObject(resultData);
                return json;
            }
            return null;
        }
    }
}
