/*
 * Holds what DataParser serializes to JSON: device id, message type, parsed body and reply.
 */
using System;

namespace Jt705DataParser
{
    public class Result
    {
        public string DeviceID { get; set; }

        public string MsgType { get; set; }

        public Object DataBody { get; set; }

        public string ReplyMsg { get; set; }
    }
}
