/*
 * Decodes the ADC byte stream, where command bytes carry the high bit and payload bytes carry 7
 * data bits. The decoded samples go into the fast sample buffers, the digital-input log and the
 * scaling factors. Bytes are queued, so a frame cut at the end of one chunk continues with the
 * next. Parse_from_Stream_V2 reads commands until end of file, end of transmission or ten section
 * ends, and returns the new ticks. A byte peeked after some commands is kept in justread and
 * handled as the next command when its high bit is set.
 */
using System.Collections.Generic;

using Peldetix.Device.Driver.Lib.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.DRM
{
  public class DRM_ParseStream
  {
    #region Public Enums

    /// <summary>
    /// V3 adds the optional slow U21 value to sample frames and scale frames.
    /// </summary>
    public enum Protocoll
    {
      V2 = 2, V3 = 3
    }

    #endregion Public Enums

    #region Public Fields

    public DRM_DIO DIO;
    /// <summary>
    /// Counts payload bytes that arrive with the high bit set.
    /// </summary>
    public int CntErr;
    public readonly DRM_FastDataBuffers Data;
    public bool EndOfTransmission;
    /// <summary>
    /// Samples received in the current section; only the first 100 are stored.
    /// </summary>
    public int CntData;
    /// <summary>
    /// Last slow U21 sample; repeated into the buffer on frames that carry no new value, so U21slow
    /// stays in step with the other channels.
    /// </summary>
    public short u21_last_valid;
    public Protocoll VersionProtocoll = Protocoll.V2;
    #endregion Public Fields

    #region Private Fields

    private readonly Queue<byte> dataQueue = new Queue<byte>(100000);
    private int CntSlow;

    #endregion Private Fields

    #region Public Constructors

    public DRM_ParseStream()
    {
      Data = new DRM_FastDataBuffers(30);
      DIO = new DRM_DIO();
    }
    #endregion Public Constructors

    #region Public Methods

    public void Clear()
    {
      this.Data.Clear();
      this.DIO.Clear();
      this.EndOfTransmission = false;
      CntErr = 0;
      u21_last_valid = 0;
      CntSlow = 0;
      CntData = 0;

      this.dataQueue.Clear();
    }
   
    private void SetHeaderInfoSync(int StartTime)
    {
      this.Data.StartTick.Tick = StartTime;
    }

    public void SetHeaderInfoScale_V21(int scaleIacraw, int scaleI12raw, int scaleU12raw, int scaleU21slowraw)
    {
      // scaormax /16384 (15bit) CountMax/200mv/2
      this.Data.Imo.EndValue = (scaleIacraw * 200.0f) / 16384;
      // scaormax /16384 (15bit) CountMax/50mv/2
      this.Data.I12.EndValue = (scaleI12raw * 50.0f) / 16384;

      // skalormax * 176 -> V = counts/16384 * 200/2 * Umf
      // 176 = Faktor für Spannungsteiler
      this.Data.U12.EndValue = (scaleU12raw * 176.0f) / 16384;
      
      this.Data.U21slow.EndValue = (scaleU21slowraw * 176.0f) / 16384;

    }

    /// <summary>
    /// A byte with the high bit set where payload was expected counts as an error.
    /// </summary>
    private void CheckData(int c)
    {
      if ((c & 0x80) != 0)
      {
        CntErr++;
      }
    }
    /// <returns>from..To =  stream of new Data</returns>
    public DRM_TickRange Parse_from_Stream_V2(byte[] bytestream)
    {
      // Leftover bytes stay queued for the next call.
      foreach (var b in bytestream)
      {
        this.dataQueue.Enqueue(b);
      }
      return Parse_from_Stream_V2();
    }

    /// <summary>
    /// Returns −1 once the queue is empty.
    /// </summary>
    private int ReadData()
    {
      if (this.dataQueue.TryDequeue(out var d))
      {
        return d;
      }
      return -1;
    }
    /// <returns>from..To =  stream of new Data</returns>
    public DRM_TickRange Parse_from_Stream_V2()
    {
      // The returned range is measured on the Imo buffer's index.
      var start = Data.Imo.Idx;
      var i = 0;
      int d, d2;
      int justread = -1;
      for (; ;)
      {
        var c = (AdcFastProtocol_V2)(justread >= 0 ? justread : ReadData());
        justread = -1;
        switch (c)
        {
          case AdcFastProtocol_V2.FastADC_Typ_I1U1:
          case AdcFastProtocol_V2.FastADC_Typ_I1U2:
          case AdcFastProtocol_V2.FastADC_Typ_I2U1:
          case AdcFastProtocol_V2.FastADC_Typ_I2U2:
            // I2 variants read current from channel 2, U2 variants voltage from channel 2; the
            // slow voltage uses the other channel.
            Data.Ch_I = c switch { AdcFastProtocol_V2.FastADC_Typ_I2U1 => '2', AdcFastProtocol_V2.FastADC_Typ_I2U2 => '2', _ => '1' };
            Data.Ch_U = c switch { AdcFastProtocol_V2.FastADC_Typ_I1U2 => '2', AdcFastProtocol_V2.FastADC_Typ_I2U2 => '2', _ => '1' };
            Data.Ch_Uslow = Data.Ch_U == '1' ? '2' : '1';
            c = (AdcFastProtocol_V2)ReadData();
            d2 = ReadData();
            d = ReadData();
            // Three 7-bit groups form a 21-bit count. Example: 1, 2, 3 give 16384 + 256 + 3 =
            // 16643.
            Data.NumOfSamples_RX = (((int)c & 0x7F) << 14) | ((d2 & 0x7F) << 7) | (d & 0x7F);
            //sync used as speed for zero
            justread = ReadData();
            // A following payload byte is consumed, and the value 3 selects V3; a command byte is
            // kept for the next pass.
            if (((int)justread & 0x80) == 0)
            {
              if (((int)justread & 0x7F) == 0x03)
              {
                VersionProtocoll = Protocoll.V3;
              }
              justread = -1;
            }
            break;

          case AdcFastProtocol_V2.FastADC_EOT:

            EndOfTransmission = true;
            if (this.Data.Imo.isIdxMisaligned)
            {
              // Buffers are aligned before returning, if needed, so all channels end at the same
              // index.
              this.Data.AlignBuffers();
            }
            return new DRM_TickRange(start, Data.Imo.Idx - 1);

          case AdcFastProtocol_V2.FastADC_EOF:
            if (this.Data.Imo.isIdxMisaligned)
            {
              this.Data.AlignBuffers();
            }
            return new DRM_TickRange(start, Data.Imo.Idx - 1);

          case AdcFastProtocol_V2.FastADC_EndSection:
            {
              // A section with fewer than 100 samples realigns the buffers.
              if (this.CntData < 100)
              {
                this.Data.AlignBuffers();
              }
              CntData = 0;
              i++;
              // Returns after ten sections so one call handles a bounded amount of data.
              if (i == 10)
              {
                return new DRM_TickRange(start, Data.Imo.Idx - 1);
              }
              break;
            }

          case AdcFastProtocol_V2.FastADC_Scale:
            d = ReadData();
            d2 = ReadData();
            // Each scale value is two 7-bit groups, giving 14 bits.
            var ScaleIac = ((d & 0x7F) << 7) | (d2 & 0x7F);
            d = ReadData();
            d2 = ReadData();
            var ScaleI12 = ((d & 0x7F) << 7) | (d2 & 0x7F);
            d = ReadData();
            d2 = ReadData();
            var ScaleU12 = ((d & 0x7F) << 7) | (d2 & 0x7F);
            var ScaleU21slow = 0;
            // V3 reads a fourth scale only if the next byte is payload; otherwise U21 scale stays
            // 0.
            if (VersionProtocoll >= Protocoll.V3)
            {
              justread = ReadData();
              if (((int)justread & 0x80) == 0)
              {
                d = ReadData();
                ScaleU21slow = (((int)justread & 0x7F) << 7) | (d & 0x7f);
                justread = -1;
              }
            }

            SetHeaderInfoScale_V21(ScaleIac, ScaleI12, ScaleU12, ScaleU21slow);
            break;
          default:
            if (c >= AdcFastProtocol_V2.FastADC_Sync && c <= AdcFastProtocol_V2.FastADC_Sync_End)
            {
              d = ReadData();
              d2 = ReadData();
              // 5 bits from the command and two 7-bit groups form a 19-bit start tick.
              int StartTime = ((((int)c & 0x1F) << 7) | (d & 0x7F)) << 7 | (d2 & 0x7F);
              SetHeaderInfoSync(StartTime);
            }
            else if (c >= AdcFastProtocol_V2.FastADC_IIUData && c <= AdcFastProtocol_V2.FastADC_IIUData_End)
            {
              // The count stops at 101, so later samples in the same section are dropped until the
              // section ends.
              if (this.CntData <= 100)
              {
                this.CntData++;
              }
              d = ReadData();
              // 6 command bits plus 7 payload bits give 13 bits, shifted left 3 into the 16-bit
              // range; I12 and U12 use 14 bits shifted 2.
              var Iac = (((int)c & 0x3F) << 7 | (d & 0x7F)) << 3;
              if (this.CntData <= 100)
              {
                this.Data.Imo.Add((short)Iac);
              }
              this.CheckData(d);
              c = (AdcFastProtocol_V2)ReadData();
              d = ReadData();
              var i12 = ((int)c & 0x7F) << 7 | (d & 0x7F);
              i12 <<= 2;
              if (this.CntData <= 100)
              {
                this.Data.I12.Add((short)i12);
              }
              this.CheckData((byte)c);
              this.CheckData(d);
              c = (AdcFastProtocol_V2)ReadData();
              d = ReadData();
              var u12 = ((int)c & 0x7F) << 7 | (d & 0x7F);
              u12 <<= 2;
              if (this.CntData <= 100)
              {
                this.Data.U12.Add((short)u12);
              }
              this.CheckData((byte)c);
              this.CheckData(d);
              if (VersionProtocoll < Protocoll.V3)
              {
                break;
              }
              justread = ReadData();

              // A payload byte here starts a new U21 value; a command byte is kept in justread for
              // the next pass.
              if (((int)justread & 0x80) == 0)
              {
                d = ReadData();
                u21_last_valid = (short)((((int)justread & 0x7F) << 7 | (d & 0x7F)) << 2);

                justread = -1;
                CntSlow++;
              }

              if (this.CntData <= 100)
              {
                this.Data.U21slow.Add(u21_last_valid);
              }
            }
            else if (c >= AdcFastProtocol_V2.FastADC_ExtInput && c < AdcFastProtocol_V2.FastADC_Sync)
            {
              // The low 4 bits are logged as the input state at the current sample index.
              this.DIO.NewData(new DRM_Tick(Data.Imo.Idx) , (int)c & 15);
            }
            else
            {
              switch (c)
              {
                case AdcFastProtocol_V2.FastADC_NOP:
                  break;

                default:
                  // Any other command counts as an error, provided the IIUData code has its high
                  // bit set.
                  CheckData((int)AdcFastProtocol_V2.FastADC_IIUData);
                  break;
              }
            }
            break;
        }
      }
    }

    #endregion Public Methods
  }
}
