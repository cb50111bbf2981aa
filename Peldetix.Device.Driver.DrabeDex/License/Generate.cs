/*
 * Converts between a number and a 28-bit license code that is tied to a device serial number.
 * Encryption packs a 17-bit signature and an 11-bit code into one value. It then XORs that value
 * with 28 bits drawn from a 16-bit LFSR and stores a 3-bit key at bits 7-9. The LFSR is seeded
 * from the serial number and stepped by the key, which is derived from the data itself. Decryption
 * parses the digits of the code text, reads the key back, reseeds the LFSR in the same way and
 * applies the same XOR, which undoes itself. All methods share the register state, so StartVerschl
 * must run before Verschl_28Bit on both sides.
 */
using System;

namespace Peldetix.Device.Driver.DrabeDex.License
{
    class Generate
    {
        /// <summary>
        /// Kept to 16 bits by CalcLFSR and overwritten by StartLFSR before every encryption or
        /// decryption.
        /// </summary>
        private long _lfsr; // LFSR
        /// <summary>
        /// Mask of the register bits whose parity becomes the new bit 0 on each shift.
        /// </summary>
        private const long taps = 0b1100_0101_0100_1101; // Taps

        internal Generate(int x = 0)
        {
            // StartLFSR replaces this start value before any use, so it does not change a result.
            _lfsr = x;
        }

        /// <summary>
        /// Splits the decrypted 28 bits the way PackData built them: the low 17 bits come back as
        /// the signature and bits 17 and up as the code.
        /// </summary>
        internal (long entschl_c, long key) Entschl_28Bit_Key(string skey, string sn)
        {
            var code = NumberFromString(skey);
            var x = GetKey(code);
            StartVerschl(sn, x);
            // RemoveKey keeps bits 0-6 in place and moves the bits from bit 9 upward down by three
            // places before the XOR.
            var result = Verschl_28Bit(RemoveKey(code));
            return (result & 0x1_FFFF, result >> 17);
        }

        long Verschl_28Bit_Key(long Din, long sn)
        {
            // The key is carried inside the code, and Entschl_28Bit_Key reads it back with GetKey.
            var x = CalcKey_K0(Din);
            StartVerschl(sn, x);
            return InsertKey(Verschl_28Bit(Din), x);
        }

        /// <summary>
        /// Key + 1 steps the register at least once, even for key 0; both overloads must seed alike
        /// for the two directions to match.
        /// </summary>
        void StartVerschl(string sn, long Key) => StartLFSR(MakeSeedFromSN(SnFromString(sn)), Key + 1);

        void StartVerschl(long sn, long Key) => StartLFSR(MakeSeedFromSN(sn), Key + 1);

        long Verschl_28Bit(long Din)
        {
            // The two 8-step advances give 12 bits for bits 16-27 and 16 bits for bits 0-15 of the
            // mask; input bits above 27 are dropped.
            CalcLFSR(); // 12bit
            long PseudoRandom = (_lfsr & 0xFFF) << 16;
            CalcLFSR(); // 16bit
            PseudoRandom |= _lfsr & 0xFFFF;
            return (Din & 0xFFFFFFF) ^ PseudoRandom;
        }

        void StartLFSR(long start, long Key)
        {
            // Setting bit 15 keeps the register nonzero, because an all-zero register would stay
            // zero forever.
            _lfsr = start | 0x8000;
            for(var i = 1; i <= Key; i++)
                CalcLFSR();
        }
        
        void CalcLFSR()
        {
            // Each call shifts eight times, moving the 16-bit value left one place and feeding in
            // the parity of the tapped bits as bit 0.
            for (int k = 0; k < 8; k++)
            {
                long x0 = _lfsr & 0xFFFF;
                x0 *= 2;
                _lfsr = x0 | XOR_16(_lfsr & taps);
                _lfsr &= 0xFFFF;
            }
        }

        /// <summary>
        /// Folds the serial number to 15 bits: XOR it with itself shifted by 8, keep 16 bits, XOR
        /// with bits 16 and up, then keep 15 bits. Shifting left and setting bits 0 and 15 gives an
        /// odd seed from 0x8001 to 0xFFFF.
        /// </summary>
        long MakeSeedFromSN(long sn) => 
            ((((sn ^ sn >> 8) & 0xFFFF ^ sn >> 16) & 0x7FFF) << 1) | 0x8001;

        static long XOR_16(long a)
        {
            // Folding by 1, 2, 4 and 8 leaves the XOR of bits 0-15, their parity, in bit 0.
            a ^= a >> 1;
            a ^= a >> 2;
            a ^= a >> 4;
            a ^= a >> 8;
            return a & 1;
        }

        /// <summary>
        /// Builds a decimal number from the digits alone and skips every other character. For
        /// example, "12-34" gives 1234, text without digits gives 0, and any exception, such as for
        /// null text, also gives 0.
        /// </summary>
        static long NumberFromString(string s)
        {
            try
            {
                char[] c = s.ToCharArray();
                long num = 0;

                for (var i = 0; i < c.Length; i++)
                {
                    var b =Convert.ToChar(c[i]);
                    if (b >= Convert.ToChar("0") && b <= Convert.ToChar("9"))
                        num = num * 10 + b - Convert.ToChar("0");
                }
                return num;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Only the low 20 bits of the number formed from the serial number's digits are used.
        /// </summary>
        static long SnFromString(string sn) => NumberFromString(sn) & 0xFFFFF;

        long CalcKey_K0(long Din)
        {
            long K0, I0;

            I0 = Din; K0 = 0;
            // Example: Din 43 (0b101011) gives 43 ^ 5 = 46, masked to 0b110 = 6, which is the XOR
            // of the groups 011 and 101.
            do
            {
                K0 = K0 ^ I0;      // XOR I0 with Key, drops upper Bits
                I0 = I0 >> 3;      // Shift Inputbit 3 Bit right
            } while (I0 != 0);
            return K0 & 0b111;
        }
        
        /// <summary>
        /// Bits 0-6 stay in place, bits 7 and up move up three places, and the 3-bit key fills bits
        /// 7-9.
        /// </summary>
        long InsertKey(long Din, long Key) =>
            (Din & 0xFFFFFF80) << 3 | Key << 7 | Din & 0x0000007F;

        long RemoveKey(long Din)=>
            (Din & 0xFFFFFE00) >> 3 | Din & 0x00000007F;

        long GetKey(long Din) => Din >> 7 & 0b0111;//Bit 7-9
        
        /// <summary>
        /// Puts the signature in bits 0-16 and the code in bits 17-27, matching the split in
        /// Entschl_28Bit_Key.
        /// </summary>
        static long PackData(long a17, long b11) => (a17 & 0x1_FFFF) | ((b11 & 0x7FF) << 17);

        /// <summary>
        /// The default signature 98765 is the value that License_Check_Code requires after
        /// decryption; only the low 11 bits of lCode are kept.
        /// </summary>
        internal static long MakeLicense(long lSN, long lCode, long lSignatur = 98765)
        {
            var g = new Generate();
            return g.Verschl_28Bit_Key(PackData(lSignatur, lCode), lSN);
        }
    }
}
