using System;

namespace Jt705DataParser
{
    /// <summary>
    /// Filled by PacketUtil.parseLocationBody. Latitude and longitude are raw values times 1e-6,
    /// negated by status bits 2 and 3; Speed is the raw value times 0.1 truncated, so 125 gives 12;
    /// Voltage is in hundredths, so 370 gives 3.7. parseLocationBody sets LocationType only to 0, 1
    /// or 2. Alarm stays -1 when no known alarm bit is set, and LockEvent.FenceId stays -1 unless a
    /// value from 1 to 99 arrives. Properties whose extra item is absent keep their defaults, and a
    /// later 0x0B item replaces an earlier LockEvent.
    /// </summary>
    public class LocationData
    {
        /// <summary>
        /// A public field rather than a property; Json.NET still serializes it. Set only from extra
        /// item 0x0C as "x:..;y:..;z:..", otherwise null.
        /// </summary>
        public string Posture;

        /// <summary>
        /// 数据长度
        /// </summary>
        public int DataLength { get; set; }
        /// <summary>
        /// GPS时间(UTC)
        /// </summary>
        public DateTime GpsTime { get; set; }
        /// <summary>
        /// 纬度
        /// </summary>
        public double Latitude { get; set; }
        /// <summary>
        /// 经度
        /// </summary>
        public double Longitude { get; set; }
        /// <summary>
        /// 定位方式
        /// <para>1: GPS</para>
        /// <para>2: WIFI</para>
        /// <para>3: 基站</para>
        /// <para>4: 蓝牙</para>
        /// </summary>
        public int LocationType { get; set; }
        /// <summary>
        /// 速度
        /// </summary>
        public int Speed { get; set; }
        /// <summary>
        /// 方向
        /// </summary>
        public int Direction { get; set; }
        /// <summary>
        /// 里程
        /// </summary>
        public long Mileage { get; set; }
        /// <summary>
        /// 高度
        /// </summary>
        public int Altitude { get; set; }
        /// <summary>
        /// GPS信号
        /// </summary>
        public int GpsSignal { get; set; }
        /// <summary>
        /// GSM信号
        /// </summary>
        public int GSMSignal { get; set; }
        /// <summary>
        /// 电池电量(1 - 100)
        /// </summary>
        public int Battery { get; set; }
        /// <summary>
        /// 锁体电压
        /// </summary>
        public double Voltage { get; set; }
        /// <summary>
        /// 锁状态(1表示开锁，0表示闭锁)
        /// </summary>
        public int LockStatus { get; set; }
        /// <summary>
        /// 锁绳状态
        /// </summary>
        public int LockRope { get; set; }
        /// <summary>
        /// 后盖状态(1表示后盖开启，0表示闭合)
        /// </summary>
        public int BackCover { get; set; }
        /// <summary>
        /// 协议版本
        /// </summary>
        public int ProtocolVersion { get; set; }
        /// <summary>
        /// 当前围栏
        /// </summary>
        public int FenceId { get; set; }
        /// <summary>
        /// Mobile country code(基站信息)
        /// </summary>
        public int MCC { get; set; }
        /// <summary>
        /// Mobile network code(基站信息)
        /// </summary>
        public int MNC { get; set; }
        /// <summary>
        /// Location Area Code(基站信息)
        /// </summary>
        public int LAC { get; set; }
        /// <summary>
        /// 小区ID(基站信息)
        /// </summary>
        public long CELLID { get; set; }
        /// <summary>
        /// 唤醒方式(00:间隔唤醒13:短信唤醒 FF:充电唤醒)
        /// </summary>
        public int Awaken { get; set; }
        /// <summary>
        /// 附加指令
        /// </summary>
        public LockEvent LockEvent { get; set; }
        /// <summary>
        /// 当前数据位置
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 报警类型
        /// </summary>
        public int Alarm { get; set; } = -1;
    }

    /// <summary>
    /// 附加指令
    /// </summary>
    public class LockEvent
    {
        /// <summary>
        /// 操作方式说明:
        /// 01.开锁指令
        /// 02.临时授权开锁
        /// 03.密码开锁
        /// 05.机械钥匙开锁
        /// 06.远程锁车
        /// 07.远程开锁
        /// 08.远程寻车
        /// 10.IC卡授权
        /// 11.IC卡授权成功
        /// 16.蓝牙开锁
        /// 17.蓝牙开锁成功
        /// 24.二维码开锁
        /// 25.二维码授权成功
        /// 28.密钥开锁
        /// 29.密钥开锁成功
        /// 30.APP开锁
        /// 31.设备端开锁
        /// 32,APP关锁
        /// 33.设备端关锁
        /// 34.APP一卡通开锁
        /// 37.APP一卡通开锁成功
        /// 35.APP一卡通关锁
        /// 39.APP一卡通关锁成功
        /// 40.无线遥控关锁
        /// 41.无线遥控开锁
        /// </summary>
        
        public int Type { get; set; }
        /// <summary>
        /// 用户编号
        /// </summary>
        public string CardNo { get; set; }
        /// <summary>
        /// 密码数据流解析
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// 开锁停车点
        /// </summary>
        public int UnLockStatus { get; set; } = 0;
        /// <summary>
        /// 开锁围栏ID
        /// </summary>
        public int FenceId { get; set; } = -1;
    }
}
