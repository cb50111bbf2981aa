/*
 * Each SelfTestHeader instance yields one report line through ToString: either its fixed title,
 * or, if built without one, a line filled from the device singleton's version and serial number
 * plus a recorded start time. GetHeader holds these lines in print order and is created once, so
 * its start time stays fixed until Clear is called on that entry.
 */
using System;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    /// <summary>
    /// 自检信息头
    /// </summary>
    public class SelfTestHeader
    {
        private DateTime StartTime;
        private readonly string Title;
        public SelfTestHeader(string s) { Title = s; }
        public SelfTestHeader() { this.Clear(); }
        /// <summary>
        /// Resets the time shown in the generated line to the current local time.
        /// </summary>
        public void Clear() { StartTime = DateTime.Now; }
        public override string ToString()
        {
            // Title is null only after the parameterless constructor, and the device singleton is
            // read on every call.
            if (Title == null) return $"SelfTest,  {DeviceControlDev.GetInstance().Device.Equip.StrVers} {DeviceControlDev.GetInstance().Device.Equip.StrSN}, {StartTime:yyyy-MM-dd HH:mm}";
            else return Title;
        }

        /// <summary>
        /// Only the entry built without a title produces varying text.
        /// </summary>
        public static SelfTestHeader[] GetHeader { get; } = new SelfTestHeader[] {
            new SelfTestHeader(""),
            new SelfTestHeader(" ____       _  __ _            _   "),
            new SelfTestHeader("/ ___|  ___| |/ _| |_ ___  ___| |_ "),
            new SelfTestHeader("\\___ \\ / _ \\ | |_| __/ _ \\/ __| __|"),
            new SelfTestHeader(" ___) |  __/ |  _| ||  __/\\__ \\ |_ "),
            new SelfTestHeader("|____/ \\___|_|_|  \\__\\___||___/\\__|"),
            new SelfTestHeader(""),
            new SelfTestHeader(),
            new SelfTestHeader("=========================================")
        };
    }
}
