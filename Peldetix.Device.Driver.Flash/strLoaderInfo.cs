/*
 * Groups a program offset in flash, a programming flag, a quartz frequency, a baud rate and four
 * test signature bytes with a version and a name. The Vers and cName getters turn a null backing
 * field into an empty Version or an empty string, so even a default instance never returns null.
 */
using System;

namespace Peldetix.Device.Driver.Flash
{
    public struct strLoaderInfo
    {
        public int Offset;      // Programmoffset im Flash     3F00
        public byte NoProg;     // 0 - Programmierung
        public int QuartzFreq;  // Quarzfrequenz in HZ
        public int Baudrate;        // Baudrate min 9600
        public byte b1, b2, b3, b4; // Testsignatur 55AAAA55

        private Version _Vers;
        private string _cName;

        public Version Vers
        {
            get
            {
                if (_Vers == null)
                    _Vers = new Version();
                return _Vers;
            }
            set
            {
                _Vers = value;
            }
        }

        public string cName
        {
            get
            {
                if (_cName == null)
                    _cName = string.Empty;
                return _cName;
            }
            set
            {
                _cName = value;
            }
        }

    }
}
