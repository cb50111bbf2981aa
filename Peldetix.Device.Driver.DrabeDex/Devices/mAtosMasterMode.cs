/*
 * Display-only mode markers. Each instance carries an idle, WR or TR mode and a caption but an
 * empty command text, and callers test the mode through isWR and isTR. Three shared instances
 * cover the modes.
 */
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class mAtosMasterMode : mATOSCommand, ICaption
    {

        private readonly eMasterMode mode;
        public bool isWR()
        {
            // The idle mode answers false to both isWR and isTR.
            return mode == eMasterMode.wr;
        }
        public bool isTR()
        {
            return mode == eMasterMode.tr;
        }


        public mAtosMasterMode(string caption, eMasterMode mode) : base(caption)
        {
            this.mode = mode;
        }

        /// <summary>
        /// Empty command, just for display
        /// </summary>
        public override string Cmd
        {
            get { return ""; }
        }

        public enum eMasterMode
        {
            idle = 0,
            wr = 1,
            tr = 2
        }

        public static mAtosMasterMode IDLE = new mAtosMasterMode("idle", eMasterMode.idle);
        public static mAtosMasterMode WR = new mAtosMasterMode("WR", eMasterMode.wr);
        public static mAtosMasterMode TR = new mAtosMasterMode("TR", eMasterMode.tr);

    }

   
}
