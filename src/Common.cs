/*
 * Converts between hex text, byte arrays and characters, reverses the byte order of 16- and 32-bit
 * values, and builds the XOR check byte and the 0x7E/0x7D escaping used by binary frames.
 * DataParser uses the hex and text helpers to turn raw input into bytes and command strings.
 * PacketUtil pairs the byte-order swaps with BitConverter to read big-endian fields, and chains
 * xor, escape and ByteToHexStr to produce outgoing replies. Every member is static and keeps no
 * state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Jt705DataParser
{
    public class Common
    {
        /// <summary>
        /// 字符串转十六进制数组
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        public static byte[] HexStringToBytes(string hexString)
        {
            // Input without spaces is cut into two-character groups, so "7D02" becomes "7D 02 ";
            // an odd trailing character stays alone, so "ABC" yields 0xAB and 0x0C.
            if (!hexString.Contains(" "))
            {
                hexString = Regex.Replace(hexString, ".{2}", "$0 ");
            }

            // RemoveEmptyEntries drops the trailing space and any doubled spaces; a token that is
            // not hex makes Convert.ToByte throw.
            string[] arr = hexString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] buffer = new byte[arr.Length];
            for (int i = 0; i < arr.Length; i++)
            {
                buffer[i] = Convert.ToByte(arr[i], 16);
            }
            return buffer;
        }

        /// <summary>
        /// byte数组对象合并
        /// </summary>
        /// <param name="bytes1"></param>
        /// <param name="bytes2"></param>
        /// <returns></returns>
        public static byte[] CombineBytes(byte[] bytes1, byte[] bytes2)
        {
            var byteList = new List<byte>(bytes1.Length + bytes2.Length);

            byteList.AddRange(bytes1);
            byteList.AddRange(bytes2);
            return byteList.ToArray();
        }

        /// <summary>
        /// 获取byte在byte数组中的位置
        /// </summary>
        /// <param name="srcBytes">源数组</param>
        /// <param name="searchBytes">切割</param>
        /// <returns></returns>
        public static int BytesIndexOf(byte[] srcBytes, byte searchBytes)
        {
            // A null or empty array gives -1, the same result as a byte that is not present;
            // callers treat any negative result as not found.
            if (srcBytes == null)
            {
                return -1;
            }
            if (srcBytes.Length == 0)
            {
                return -1;
            }

            for (int i = 0; i < srcBytes.Length; i++)
            {
                if (srcBytes[i] == searchBytes)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// 十六进制转换为String
        /// </summary>
        /// <param name="Data">被转换的数据字符串</param>
        /// <param name="istrans">是否需要数据转义(只有在命令数据包才需要转义)</param>
        /// <returns></returns>
        public static string HexStrToAsciiString(string Data, bool istrans)
        {
            if (istrans)
            {
                // A space is first inserted after every two-hex-digit pair except at the end, so
                // the replacements below only match whole pairs: "3D 11" becomes 2C (','), "3D 14"
                // becomes 28 ('('), "3D 15" becomes 29 (')') and "3D 00" becomes 3D itself. For
                // example "3D143D15" turns into "2829", which decodes to "()". Only uppercase "3D"
                // is matched.
                Data = Regex.Replace(Data, @"(?is)(?<=^([0-9a-f]{2})+)(?!$)", " ");
                Data = Data.Replace("3D 00", "3D ").Replace("3D 11", "2C ").Replace("3D 14", "28 ").Replace("3D 15", "29 ").Replace(" ", "");
            }
            //2个字符为一组，每次读取2个字符
            int j = Data.Length / 2;
            string value = "";
            char[] strC = new char[j];
            // j rounds down, so with an odd length the last character is ignored; each pair
            // becomes one char whose code is 0 to 255.
            for (int i = 0; i < j; i++)
            {
                string str1 = Data.Substring(i * 2, 2);
                byte int1 = Convert.ToByte(Convert.ToInt32(str1, 16));
                strC[i] = Convert.ToChar(int1);
                value += strC[i].ToString();
            }
            return value;
        }

        /// <summary>
        /// 十六进制字符串转ASCII码字符
        /// </summary>
        /// <param name="bt"></param>
        /// <returns></returns>
        public static string ByteToASCII(byte[] bt)
        {
            //先确保数据中没有汉字
            string str = "";//定义最后转出的

            // Each byte is written as decimal text and parsed back, so every byte maps to the char
            // with the same code: {0x31, 0x32} gives "49 50 " and then "12". An empty array leaves
            // a single empty token, and Convert.ToInt32 throws on it.
            for (int i = 0; i < bt.Length; i++)//遍历
            {
                str += bt[i] + " ";

            }
            string[] s = str.Trim().Split(' ');
            char[] c = new char[s.Length];
            for (int i = 0; i < c.Length; i++)
            {
                int n = Convert.ToInt32(s[i]);
                c[i] = Convert.ToChar(n);
            }
            string st = new string(c);
            return st;

        }

        public static DateTime GetDataTime(byte[] bytes)
        {
            // The six bytes are packed decimal digits: their hex text, two digits per byte, is
            // read as yyMMddHHmmss, so each byte must hold two decimal digits of a valid date part
            // or ParseExact throws.
            return DateTime.ParseExact(Common.ByteToHexStr(bytes), "yyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        public static DateTime GetDataTime(string strdate)
        {
            return DateTime.ParseExact(strdate, "yyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        public static int getBitValue(long number, int index)
        {
            // The shift binds before &, so this tests bit index of number; because 1 is an int,
            // the shift count is taken modulo 32. For example number 0x44 gives 1 for index 2 and
            // 6 and 0 for index 3.
            return (number & 1 << index) > 0 ? 1 : 0;
        }

        //字节数组转16进制字符串  
        public static string ByteToHexStr(byte[] byteDatas)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < byteDatas.Length; i++)
            {
                // X2 writes two uppercase digits per byte with no separator, e.g. {0x7E, 0x0A}
                // becomes "7E0A".
                builder.Append(string.Format("{0:X2}", byteDatas[i]));
            }
            return builder.ToString().Trim();
        }

        /// <summary>
        /// 对UInt16进行高低位互换。
        /// </summary>
        public static ushort SwapUInt16(ushort v)
        {
            // Exchanges the two bytes, e.g. 0x1234 becomes 0x3412; on a little-endian host this
            // turns a BitConverter read of big-endian wire data into its real value.
            return (ushort)(((v & 0xff) << 8) | ((v >> 8) & 0xff));
        }

        public static UInt32 SwapUInt32(UInt32 v)
        {
            // Swaps each half and then exchanges the halves, reversing all four bytes: 0x11223344
            // becomes 0x44332211.
            return (((UInt32)SwapUInt16((ushort)v)) & 0xffff) << 16
                | (((UInt32)SwapUInt16((ushort)(v >> 16))) & 0xffff);
        }

        public static byte[] ShortToBytes(short number)
        {
            // The array is filled low-then-high and then reversed, so the result is big-endian:
            // 0x1234 gives {0x12, 0x34} and -1 gives {0xFF, 0xFF}.
            byte high = (byte)(number >> 8);
            byte low = (byte)(number & 0xFF);
            byte[] bb = new byte[2];
            bb[0] = low;
            bb[1] = high; 
            return bb.Reverse().ToArray();
        }

        /// <summary>
        /// 生成正整数i，min≤i≤max
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static short RandomNumber(int min, int max)
        {
            Random ran = new Random();
            // Random.Next excludes its upper bound, so the value lies in min to max - 1. The cast
            // to short wraps values above 32767 to negatives, e.g. 40000 becomes -25536, whose two
            // bytes are unchanged.
            return (short)ran.Next(min, max);
        }

        /// <summary>
        /// 校验码
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static byte xor(List<byte> bytes)
        {
            // Each byte is folded in with XOR and the low eight bits are returned; an empty list
            // gives 0.
            int value = 0;
            foreach (int item in bytes)
            {
                value ^= item;
            }
            return (byte)(value & 0xFF);
        }

        public static byte[] escape(List<byte> inBytes)
        {
            // 0x7E becomes 7D 02 and 0x7D becomes 7D 01, so no flag byte appears inside a frame;
            // PacketUtil.unescape reverses this. For example {0x30, 0x7E} becomes {0x30, 0x7D,
            // 0x02}.
            List<byte> outBytes = new List<byte>();
            for (int i = 0; i < inBytes.Count; i++)
            {
                byte b = inBytes[i];
                if (b == 0x7e)
                {
                    outBytes.AddRange(HexStringToBytes("7D02"));
                    continue;
                }
                else if (b == 0x7d)
                {
                    outBytes.AddRange(HexStringToBytes("7D01"));
                    continue;
                }
                else
                {
                    outBytes.Add(b);
                    continue;
                }
            }
            return outBytes.ToArray();
        }
    }
}
