/*
 * Converts a recorded .fab file from the V1 byte protocol into a .fab2 file in the V2 protocol.
 * Convert_fab_fab2 splits the input stream into raw blocks at each new-section byte
 * (AdcFast_RawBlocks). It decodes every block into exactly 100 samples of Iac, I12 and U12, or
 * throws (AdcFast_Segment_10ms). It appends those samples to one long trace sized for all blocks
 * (AdcFast_LongTrace_100us) and writes that trace through AdcFast_WriteRaw with the mean Iac
 * removed. Samples are held as 16-bit shorts in AdcFast_short_tiiu, up to three parallel channel
 * arrays that share a length and a channel label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Peldetix.Device.Driver.DrabeDex.DRM
{
    public class DRM_ConvertV1
    {
        /// <summary>
        /// Byte codes of the V1 input. Single values mark one byte, while the *_End pairs bound
        /// ranges whose low bits carry payload. FastADC_EOF is -1, so the end-of-stream result of
        /// Stream.ReadByte casts straight to it.
        /// </summary>
        enum AdcFastProtocol_V1
        {
            FastADC_Typ = 4,
            FastADC_Typ_I1 = 0x05,
            FastADC_Typ_I2 = 0x06,
            FastADC_Typ_End = 0x07,
            FastADC_Sync = 0x20,  // D0-D13 timemark, DIO 0-3 externer input state, 
            FastADC_Sync_End = 0x3F,
            FastADC_FData = 0x40,
            FastADC_FData_End = 0x7F,
            FastADC_ExtInput = 0x10,
            FastADC_ExtInput_End = 0x1F,
            FastADC_NewSection = 0x0A,
            FastADC_EOT = 0x01,  // end of transfer
            FastADC_EOF = -1
        };

        enum AdcFastType
        {
            IacI1U1=0,
            IacI2U2=1
        };
        
        /// <summary>
        /// Holds one decoded block of exactly 100 samples. While parsing, a block with any other
        /// sample count is rejected.
        /// </summary>
        private class AdcFast_Segment_10ms : AdcFast_TableBase
        {
            public AdcFast_Segment_10ms(AdcFastType typ) : base(100, false, true, true, true, typ)
            {
            }
            public void Clear()
            {
                this.tiiu.Clear();
            }
            private void SetHeaderInfoSync()
            {
            }
            /// <summary>
            /// A raw scale of 400, for example, gives an end value of 400 * 30 / 800 = 15.
            /// </summary>
            private void SetHeaderInfoScale_V1(int scaleIacraw, int scaleI12raw)
            {
                tiiu.Iac.EndValue = scaleIacraw * 30f / 800f; // 800 => 30A
                tiiu.I12.EndValue = scaleI12raw * 30f / 800f; // 800 => 30A
                tiiu.U12.EndValue = 0; // UI1-Data always zero
            }
            public void Parse_from_Segment(AdcFast_RawBlock Segment)
            {
                // A block whose Seg is null leaves the arrays as they were.
                if ((Segment?.Seg) == null) return;
                using (MemoryStream ms = new MemoryStream(Segment.Seg))
                {
                    Parse_from_Stream_V1(ms);
                }
            }
            /// <summary>
            /// Seg never contains the 0x0A new-section byte, because ReadSegement_V1 consumes it.
            /// The loop therefore normally ends on the -1 that MemoryStream returns past its end,
            /// and the sample count must then be 100 or an exception is thrown. Bytes that match no
            /// branch are skipped. More than 100 data groups throw IndexOutOfRangeException at the
            /// array write.
            /// </summary>
            private void Parse_from_Stream_V1(Stream ms)
            {
                int start = 0;
                while (true)
                {
                    int C = ms.ReadByte();
                    var p = (AdcFastProtocol_V1)C;
                    if (p == AdcFastProtocol_V1.FastADC_Typ_I1) Typ = AdcFastType.IacI1U1;
                    else if (p == AdcFastProtocol_V1.FastADC_Typ_I2) Typ = AdcFastType.IacI2U2;
                    else if (p >= AdcFastProtocol_V1.FastADC_Sync && p <= AdcFastProtocol_V1.FastADC_Sync_End)
                    {
                        // next 2 bytes : Sync
                        ms.ReadByte();
                        ms.ReadByte();
                        SetHeaderInfoSync();

                        // next 3 bytes : Scale-Info
                        int C2 = ms.ReadByte();
                        int C3 = ms.ReadByte();
                        int C4 = ms.ReadByte();
                        // The low 6 bits of C2 and 7 bits each of C3 and C4 form a 20-bit word.
                        // Bits 0-9 are the Iac scale and bits 10-19 the I12 scale.
                        int value = (((C2 & 0x3F) << 7 | (C3 & 0x7F)) << 7 | (C4 & 0x7F));
                        SetHeaderInfoScale_V1(value & 0x3FF, value >> 10);
                        // The sample index restarts at each sync header.
                        start = 0;
                    }
                    else if (p >= AdcFastProtocol_V1.FastADC_FData && p <= AdcFastProtocol_V1.FastADC_FData_End)
                    {
                        int C2 = ms.ReadByte();
                        int C3 = ms.ReadByte();
                        // The code byte itself carries the top 6 bits, so one sample takes 3 bytes
                        // and 20 bits: bits 0-9 are Iac and bits 10-19 are I12.
                        int Value = ((C & 0x3F) << 7 | (C2 & 0x7F)) << 7 | (C3 & 0x7F);
                        int iac_iacui = Value & 0x3FF;
                        // Iac is unsigned around 512, and shifting the centred value by 6 fills
                        // the short. For example, 1023 gives 511 << 6 = 32704 and 0 gives -32768.
                        tiiu.Iac.Data[start] = (short)((iac_iacui - 512) << 6);
                        int UI_I2_Data = Value >> 10;
                        // I12 is unsigned, so it maps to 0..32736 (1023 << 5) and never goes
                        // negative.
                        tiiu.I12.Data[start] = (short)(UI_I2_Data << 5);
                        tiiu.U12.Data[start] = 0;
                        start++;
                    }
                    else if (p >= AdcFastProtocol_V1.FastADC_ExtInput && p <= AdcFastProtocol_V1.FastADC_ExtInput_End)
                    {

                    }
                    else if (p == AdcFastProtocol_V1.FastADC_NewSection)
                    {
                        if (start != Length) throw new Exception("Block != 100");
                        break;
                    }
                    else if (p == AdcFastProtocol_V1.FastADC_EOF)
                    {
                        if (start != Length) throw new Exception("Block != 100");
                        break;
                    }
                }
            }
        }
        private class AdcFast_RawBlock
        {
            public byte[]? Seg;
            public readonly bool Eof;
            /// <summary>
            /// Reads from the shared stream, so consecutive instances take consecutive blocks.
            /// </summary>
            public AdcFast_RawBlock(Stream st)
            {
                (bool Eof, bool Tout) = ReadSegement_V1(st);
                this.Eof = Eof;
            }

            /// <summary>
            /// Collects bytes up to the next 0x0A into a 512-byte stack buffer, drops any beyond
            /// 512 and copies the rest to Seg. End of stream, an EOT byte or a read timeout return
            /// Eof with Seg left null, so bytes gathered since the last 0x0A are discarded.
            /// </summary>
            private unsafe (bool Eof, bool Tout) ReadSegement_V1(Stream st)
            {
                const int maxSegmentBytes = 512;
                byte* DataBuffer = stackalloc byte[maxSegmentBytes];
                byte* ptr = DataBuffer;
                int Len = 0;
                while (true)
                {
                    int C;
                    try
                    {
                        C = st.ReadByte();
                    }
                    catch (TimeoutException)
                    {
                        return (true, true);
                    }

                    AdcFastProtocol_V1 p = (AdcFastProtocol_V1)C;
                    if (p == AdcFastProtocol_V1.FastADC_EOF)
                        return (true, false);
                    if (p == AdcFastProtocol_V1.FastADC_EOT)
                        return (true, false);
                    if (p == AdcFastProtocol_V1.FastADC_NewSection)
                        break;

                    if (Len < maxSegmentBytes) ptr[Len++] = (byte)C;
                }
                Seg = new byte[Len];
                Marshal.Copy((IntPtr)DataBuffer, Seg, 0, Len);
                return (false, false);
            }
        }
        /// <summary>
        /// Reads blocks until the first one that reports Eof, and that block is not added.
        /// </summary>
        private class AdcFast_RawBlocks : List<AdcFast_RawBlock>
        {
            public AdcFast_RawBlocks(Stream st)
            {
                while (true)
                {
                    AdcFast_RawBlock newSeg = new AdcFast_RawBlock(st);
                    if (newSeg.Eof)
                        break;
                    this.Add(newSeg);
                }
            }

            /// <summary>
            /// Hides List.Add so that empty blocks, such as those from two adjacent 0x0A bytes, are
            /// skipped and never reach the parser.
            /// </summary>
            private new void Add(AdcFast_RawBlock newSeg)
            {
                if (newSeg.Seg != null && newSeg.Seg.Length != 0)
                    base.Add(newSeg);
            }
        }
        /// <summary>
        /// Fixed-length sample array for one channel. A size of 0 or less makes it invalid with an
        /// empty array; the indexer then reads 0 and ignores writes, and AdcFast_short_tiiu skips
        /// it when copying.
        /// </summary>
        private class AdcFast_Table_short_base
        {
            public readonly bool Valid;
            private string Name; // {0} gets replaced with _Typ_
            public string Channel { get; set; }
            public float EndValue { get; set; }
            public readonly short[] Data;

            public void CopyHeaderFrom(AdcFast_Table_short_base src)
            {
                this.Name = src.Name;
                this.EndValue = src.EndValue;
                this.Channel = src.Channel;
            }

            protected AdcFast_Table_short_base(string Name, int Size)
            {
                this.Name = Name;
                if (Size <= 0)
                {
                    this.Valid = false;
                    this.Data = Array.Empty<short>();
                }
                else
                {
                    this.Valid = true;
                    this.Data = new short[Size];
                }
            }

            public void Clear()
            {
                this.Data.Initialize();
            }
            private bool IsIdxValid(int idx)
            {
                return (idx >= 0 && idx < Data.Length);
            }
            public virtual short this[int idx]
            {
                get
                {
                    if (IsIdxValid(idx)) return Data[idx];
                    else return 0;
                }
                set
                {
                    if (IsIdxValid(idx)) Data[idx] = value;
                }
            }
        }
        private class AdcFast_short_iac : AdcFast_Table_short_base
        {
            public AdcFast_short_iac(string Name, int Size=0) : base(Name, Size)
            {
            }
        }
        private class AdcFast_short_i12 : AdcFast_Table_short_base
        {
            public AdcFast_short_i12(string Name, int Size=0) : base(Name, Size)
            {
            }
        }
        private class AdcFast_short_u12 : AdcFast_Table_short_base
        {
            public AdcFast_short_u12(string Name, int Size=0) : base(Name, Size)
            {
            }
        }
        private class AdcFast_short_tiiu
        {
            public AdcFast_short_iac Iac;
            public AdcFast_short_i12 I12;
            public AdcFast_short_u12 U12;

            public int Length { get; }
            private bool TimeValid { get; set; }

            /// <summary>
            /// Each flag decides whether its channel gets Size samples or none. All three channels
            /// get the same label: "1" for IacI1U1 and "2" otherwise.
            /// </summary>
            public AdcFast_short_tiiu(int Size, bool time, bool iac, bool i12, bool u12, AdcFastType typ)
            {
                this.Length = Size;
                this.TimeValid = time;
                Iac = new AdcFast_short_iac("Iac", iac ? this.Length : 0);
                I12 = new AdcFast_short_i12("I{0}", i12 ? this.Length : 0);
                U12 = new AdcFast_short_u12("U{0}", u12 ? this.Length : 0);

                this.Iac.Channel = this.I12.Channel = this.U12.Channel = typ == AdcFastType.IacI1U1 ? "1" : "2";
                var sb = new StringBuilder();
                if (this.TimeValid) sb.Append("{0};");
                if (this.Iac.Valid) sb.Append("{1};");
                if (this.I12.Valid) sb.Append("{2};");
                if (this.U12.Valid) sb.Append("{3}");
            }
            public void Clear()
            {
                this.Iac.Clear();
                this.I12.Clear();
                this.U12.Clear();
            }

            public void CopyHeaderFrom(AdcFast_short_tiiu src)
            {
                if (this.Iac.Valid) this.Iac.CopyHeaderFrom(src.Iac);
                if (this.I12.Valid) this.I12.CopyHeaderFrom(src.I12);
                if (this.U12.Valid) this.U12.CopyHeaderFrom(src.U12);
            }
            /// <summary>
            /// Copies the whole source arrays into this one starting at index to. Array.Copy throws
            /// unless to plus the source length stays within Length.
            /// </summary>
            public void CopySegTo(AdcFast_short_tiiu src, int to)
            {
                if (this.Iac.Valid) Array.Copy(src.Iac.Data, 0, this.Iac.Data, to, src.Iac.Data.Length);
                if (this.I12.Valid) Array.Copy(src.I12.Data, 0, this.I12.Data, to, src.I12.Data.Length);
                if (this.U12.Valid) Array.Copy(src.U12.Data, 0, this.U12.Data, to, src.U12.Data.Length);
            }
        }
        private abstract class AdcFast_TableBase
        {
            public readonly AdcFast_short_tiiu tiiu;
            protected AdcFastType Typ { get; set; }
            protected int Length { get { return this.tiiu.Length; } }
            protected AdcFast_TableBase(int Len, bool time, bool iac, bool i12, bool u12, AdcFastType typ)
            {
                Typ = typ;
                this.tiiu = new AdcFast_short_tiiu(Len, time, iac, i12, u12, typ);
            }
            /// <summary>
            /// The channel labels are reset together with Typ so the two stay in step.
            /// </summary>
            protected void CopyTypFrom(AdcFast_TableBase src)
            {
                Typ = src.Typ;
                this.tiiu.Iac.Channel = this.tiiu.I12.Channel = this.tiiu.U12.Channel = Typ == AdcFastType.IacI1U1 ? "1" : "2";
            }
        }
        /// <summary>
        /// Concatenates 100-sample segments in arrival order. The size is fixed at construction
        /// from the segment count.
        /// </summary>
        private class AdcFast_LongTrace_100us : AdcFast_TableBase
        {
            const int SegLength = 100;
            int NumOfDataPoints;
            public AdcFast_LongTrace_100us(int NumberOfSegments, AdcFastType typ) : base(NumberOfSegments * SegLength, false, true, true, true, typ)
            {
                this.NumOfDataPoints = 0;
            }
            /// <summary>
            /// Only the first segment supplies the header (names, end values and channel) and the
            /// type; later scale headers are ignored. A segment is appended only while 100 free
            /// samples remain, so extra ones are dropped: with Length 300 it accepts segments at 0,
            /// 100 and 200.
            /// </summary>
            public void NewData(AdcFast_Segment_10ms newSeg)
            {
                if (this.NumOfDataPoints == 0)
                {
                    this.tiiu.CopyHeaderFrom(newSeg.tiiu);
                    CopyTypFrom(newSeg);
                }
                if (this.NumOfDataPoints <= this.tiiu.Length - SegLength)
                {
                    this.tiiu.CopySegTo(newSeg.tiiu, this.NumOfDataPoints);
                    this.NumOfDataPoints += SegLength;
                }
            }
            /// <summary>
            /// Output order is: the start telegram with the segment count, sync 0, scale, then per
            /// segment its 100 samples followed by an end-section byte, and one EOT at the end.
            /// Every segment after the first is preceded by a sync carrying the segment index.
            /// </summary>
            public void WriteToRaw_V2(Stream ws, bool CorrectIacOffset)
            {
                // calc mean value
                short offset = 0;
                if (CorrectIacOffset)
                { 
                    // Integer mean over the whole array, truncated toward zero. For example,
                    // samples 10, 11, 12 and 12 give 45 / 4 = 11.
                    offset = (short)(tiiu.Iac.Data.Sum(s => (int)s) / tiiu.Length);
                }

                var wr = new AdcFast_WriteRaw(ws);

                wr.RAW_Start(this.Typ, this.NumOfDataPoints / SegLength);
                wr.RAW_Sync_V2(0, 0);
                wr.RAW_Scale_V2(this.tiiu.Iac.EndValue, this.tiiu.I12.EndValue, this.tiiu.U12.EndValue);

                for (int i = 0; i < this.NumOfDataPoints; i++)
                {
                    if (i > 0 && i % SegLength == 0)
                    {
                        wr.RAW_Sync_V2(i / SegLength, 0);
                    }

                    short iac = this.tiiu.Iac[i];
                    if (CorrectIacOffset)
                    {
                        int iac_l = (int)iac - (int)offset;
                        // Clamped to short range, so -32768 minus an offset of 100 stays -32768
                        // instead of wrapping.
                        iac = (short)(Math.Max(-32768, Math.Min(32767, iac_l)));
                    }

                    wr.RAW_FData_V2(iac, this.tiiu.I12[i], this.tiiu.U12[i]);
                    if (i % SegLength == 99)
                    {
                        wr.RAW_EndSection();
                    }
                }
                wr.RAW_EndOfTransfer();
            }
        }
        /// <summary>
        /// Names not ending in .fab return without doing anything. The output goes next to the
        /// input with the extension .fab2 and replaces any file already there.
        /// </summary>
        public static void Convert_fab_fab2(string FileName)
        {
            if (!FileName.EndsWith(".fab")) return;

            AdcFast_LongTrace_100us combined;
            DRM_MinMax_int mmIac;

            using (Stream st = File.OpenRead(FileName))
            {
                var rawBlks = new AdcFast_RawBlocks(st);

                combined = new AdcFast_LongTrace_100us(rawBlks.Count, AdcFastType.IacI1U1);
                
                // convert each block of data from downloaded.fab to Adc_Table
                var seg = new AdcFast_Segment_10ms(AdcFastType.IacI1U1);
                // One segment object is reused. It is cleared before each parse, and combined
                // copies its samples before the next block overwrites them.
                foreach (var rawBlk in rawBlks)
                {
                    seg.Clear();
                    seg.Parse_from_Segment(rawBlk);
                    combined.NewData(seg);
                }
            }
            mmIac.Min = int.MaxValue;
            mmIac.Max = int.MinValue;
            foreach (int v in combined.tiiu.Iac.Data)
            {
                mmIac.Min = Math.Min(mmIac.Min, v);
                mmIac.Max = Math.Max(mmIac.Max, v); 
            }


            string RawFileName = Path.ChangeExtension(FileName, ".fab2");
            using (var ws = File.Create(RawFileName))
            {
                combined.WriteToRaw_V2(ws, true);
            }
        }


        /// <summary>
        /// Writes V2 telegrams byte by byte onto the given stream and neither flushes nor closes
        /// it.
        /// </summary>
        private class AdcFast_WriteRaw
        {
            private readonly Stream stream;
            
            public AdcFast_WriteRaw(Stream ws)
            {
                this.stream = ws;
            }
            private void WriteCode(AdcFastProtocol_V2 code)
            {
                stream.WriteByte((byte)code);
            }
            /// <summary>
            /// Payload bits are added onto the code byte, so each caller masks Value to the bits
            /// that code leaves free.
            /// </summary>
            private void WriteCode(AdcFastProtocol_V2 code, int Value)
            {
                stream.WriteByte((byte)(code + Value));
            }
            private void Write7Bit(int Data)
            {
                stream.WriteByte((byte)(Data & 0x7F));
            }
            public void Write8Bit(int Data)
            {
                stream.WriteByte((byte)Data);
            }
            /// <summary>
            /// Writes the most significant group first, 7 bits per byte, so the high bit of each
            /// payload byte is 0. Bits above 14 here, or above 21 in Write21Bit, are dropped.
            /// </summary>
            private void Write14Bit(int Data)
            {
                Write7Bit(Data >> 7);    
                Write7Bit(Data);
            }
            private void Write21Bit(int Data)
            {
                Write7Bit(Data >> 14);
                Write7Bit(Data >> 7);
                Write7Bit(Data);
            }

            /// <summary>
            /// The segment count goes out in 21 bits, so 3 segments give the bytes 0x00, 0x00,
            /// 0x03.
            /// </summary>
            public void RAW_Start(AdcFastType typ, int NumOfSegments)
            {
                const byte ADCFast_Telegramm_ADC_IAC = 0x84;
                const byte ADCFast_Telegramm_ADC_IAC_I2U2 = 0x87;

                // start of new telegramm
                WriteCode(typ == AdcFastType.IacI1U1 ? (AdcFastProtocol_V2)ADCFast_Telegramm_ADC_IAC : (AdcFastProtocol_V2)ADCFast_Telegramm_ADC_IAC_I2U2);

                // write payload size
                Write21Bit(NumOfSegments);
            }
            public void RAW_Sync_V2(int timemark, int DIO)
            {
                // The timemark keeps 19 bits: bits 14-18 go into the sync code byte and bits 0-13
                // follow. For 20000 the code gets +1, then 28 and 32 are written (28 * 128 + 32 =
                // 3616 = 20000 - 16384).
                timemark = (timemark & 0x7FFFF);
                WriteCode(AdcFastProtocol_V2.FastADC_Sync, timemark >> 14 & 0x1F);
                Write14Bit(timemark);
                WriteCode(AdcFastProtocol_V2.FastADC_ExtInput, DIO & 0xF);

                // End of message
                WriteCode(AdcFastProtocol_V2.FastADC_NOP);
            }

            public void RAW_Scale_V2(float IacEnd, float I12End, float U12End) // not raw, but unit based     
            {
                WriteCode(AdcFastProtocol_V2.FastADC_Scale);   
                // Each end value is divided by its fixed divisor and scaled to 14 bits with
                // truncation. IacEnd 30, for example, gives 30 / 200 * 16383 = 2457.
                Write14Bit((int)(IacEnd / 200 * 0x3FFF));
                Write14Bit((int)(I12End / 30 * 0x3FFF));
                Write14Bit((int)(U12End / 60 * 0x3FFF));
            }

            public void RAW_FData_V2(short iac, short i12, short u12) // raw data !         
            {
                // Iac keeps 13 bits: bits 10-15 go into the code byte and bits 3-9 follow, and the
                // lowest 3 are dropped. I12 and U12 keep bits 2-15. For example, iac -32768 gives
                // code + 0x20 and then 0, and i12 32736 becomes 8184, written as 63 and 120.
                WriteCode(AdcFastProtocol_V2.FastADC_IIUData, (iac >> 10) & 0x3F);
                Write7Bit(iac >> 3);
                Write14Bit(i12 >> 2);
                Write14Bit(u12 >> 2);
            }

            public void RAW_EndSection()
            {
                // Telegramm EOM 
                WriteCode(AdcFastProtocol_V2.FastADC_EndSection);
            }

            public void RAW_EndOfTransfer()
            {
                // Telegramm EOT 
                WriteCode(AdcFastProtocol_V2.FastADC_EOT);
            }
        }
    }
}
