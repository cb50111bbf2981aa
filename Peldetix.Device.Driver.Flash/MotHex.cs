/*
 * Builds a flat memory image from a Motorola S-record file. The constructor allocates a buffer
 * filled with 0xFF. LoadFlashData checks each line's length and checksum, then writes its data
 * bytes at the record address minus DataOffset. After the whole file, CheckBlocks marks each block
 * that holds any non-0xFF byte, and extractRXVersion reads a name, RAN and version from a fixed
 * spot 0x90 bytes before the buffer end. ShowUsedBlocks prints the block map in rows of
 * BlocksPerLine.
 */
using System;
using System.IO;
using System.Text;

namespace Peldetix.Device.Driver.Flash;
//*****************************************************************************************
// Datenverwaltung fuer 256 Byte Block 16 Blocks per Zeile
//*****************************************************************************************
//*****************************************************************************************
public class MotHex : IMotHex
{
    /// <summary>
    /// Subtracted from every record address. With Offset 0x1000, a record at 0x1010 lands at index
    /// 0x10. An address below the offset wraps as uint and ends in "Databuffer too small".
    /// </summary>
    public uint DataOffset { get; set; }
    public byte[] Arr      { get; set; }
    public uint   BlockSize        { get; set; }
    /// <summary>
    /// One flag per BlockSize bytes, set only by CheckBlocks.
    /// </summary>
    public bool[] Blocks           { get; set; }
    public int    UsedBlocks       { get; set; }
    public uint   BlocksPerLine    { get; set; }
    public strRXVersion RXVersion  { get; set; }
      
    //*************************************************************************************
    public MotHex(uint DataBufferSize, uint Offset, uint BlockSize)
    {
        // Only 128 and 256 are accepted.
        if (BlockSize != 128 && BlockSize != 256) 
            throw new ArgumentException("Blocksize [128,256]");

        DataOffset = Offset;
        this.BlockSize = BlockSize;
        BlocksPerLine = 16;
        CreateBuffer(DataBufferSize);
        RXVersion = new strRXVersion();
    }
    //*************************************************************************************
    // Datenpuffer erzeugen und initialisieren
    //*************************************************************************************
    void CreateBuffer(uint DataBufferSize)
    {
        // The size is capped at 0x40000 bytes. The block count is size / BlockSize with integer
        // division, so 1000 bytes at 256 gives 3 blocks.
        if (DataBufferSize > 0x40000) throw new Exception("Buffer to big");
        Arr = new byte[DataBufferSize];
        for (int i = 0; i < Arr.Length; i++) Arr[i] = 0xFF;                 // Buffer loeschen 
        Blocks = new bool[DataBufferSize / BlockSize];                      // Anzahl Bloecke
        for (int i = 0; i < Blocks.Length; i++) Blocks[i] = false;          // Bloecke ungueltig 
    }
  
    //*************************************************************************************
    // Inhalt der Motorola Srec Datei in den Datenpuffer laden
    //*************************************************************************************
    public void LoadFlashData(string FileName)  // Motorola S1 format Datei laden
    {
        // A missing file throws before any reading. The reader is closed in the finally block even
        // when parsing throws.
        if (!File.Exists(FileName)) throw new Exception("File not found");
        var srecin = new StreamReader(FileName);    // Textdatei laden
        try
        {
            LoadFlashData(srecin);
        }
        finally
        {
            srecin.Close();
        }
    }
    //*************************************************************************************
    // Inhalt der Motorola Srec Datei in den Datenpuffer laden
    //*************************************************************************************
    public void LoadFlashData(StreamReader srecin)
    {
        // A null reader returns without running CheckBlocks or extractRXVersion.
        if (srecin == null) return;

        do
        {
            // Uppercased before checking, so the record type compares as "S1" and so on.
            string  line = srecin.ReadLine().ToUpper(); // Readline und in Grossbuchstaben wandeln  
            if (!Check_SREC_CRC(line)) throw new Exception("CRC Error");
                   
            // S0, S7, S8, S9 and any other record type pass the checksum check and are then
            // ignored. Only S1 to S3 carry data.
            switch (line.Substring(0, 2))               // Linkenden lesen "S0" - "S9"
            {
                case "S0":                              // Headerzeile
                    break;
                case "S1":                              // 2 Byte Adressansatz
                    // An S1 record has a two-byte address in characters 4–7 and data from
                    // character 8. In "S1131000…" the count is 0x13 and the address is 0x1000.
                    uint Abase = (uint)((GetHexByte(line, 4) << 8) + GetHexByte(line, 6));  // Basisadresse extrahieren
                    ExtractData_SREC(line, 8, Abase - DataOffset);                          // Adressbasis angleichen
                    break;
                case "S2":                              // 3 Byte Adressansatz
                    uint Abase2 = (uint)((GetHexByte(line, 4) << 16) + (GetHexByte(line, 6) << 8) + GetHexByte(line, 8));     // Basisadresse extrahieren
                    ExtractData_SREC(line, 10, Abase2 - DataOffset);                                                          // Adressbasis angleichen
                    break;
                case "S3":                              // 4 Byte Adressansatz
                    uint Abase3 = (uint)((GetHexByte(line, 4) << 24) + (GetHexByte(line, 6) << 16) + (GetHexByte(line, 8) << 8) + GetHexByte(line, 10)); // Basisadresse extrahieren
                    ExtractData_SREC(line, 12, Abase3 - DataOffset);                                                        // Adressbasis angleichen 
                    break;
                case "S7":                              // Endblock
                    break;
                case "S8":                              // Endblock
                    break;
                case "S9":                              // Endblock
                    break;
            }
        } 
        while (srecin.EndOfStream == false);            // bis Datei Ende
        // Runs only after the last line. If parsing throws midway, the buffer keeps the bytes
        // written so far but no block flags.
        CheckBlocks();                                  // Bloecke checken und markieren
        extractRXVersion();
    }
    //*************************************************************************************
    // 256 Byte Block wird benutzt
    //*************************************************************************************
    public bool IfBlockUsed(uint Adr)
    {
        // Addresses past the buffer report unused instead of throwing.
        if (Adr >= Arr.Length) return false;
        return Blocks[Adr / BlockSize];
    }
    //*************************************************************************************
    // Blocklistenbelegung checken
    //*************************************************************************************
    void CheckBlocks()
    {
        // UsedBlocks is recounted from zero. A block counts as used as soon as one byte differs
        // from 0xFF, so data bytes that are 0xFF do not mark a block.
        UsedBlocks = 0;
        for (uint i = 0; i < Arr.Length; i += BlockSize)
        {
            for (int j = 0; j < BlockSize; j++)
            {
                if (Arr[i + j] != 0xFF)
                {
                    Blocks[i / BlockSize] = true;
                    UsedBlocks++;   // Block ist benutzt
                    break;
                }
            }
        }
    }

    //*************************************************************************************
    // A20 Version extrahieren, Version im Speicher : 0x00F70-0x00F7F (4096 Bytes Memory)
    //*************************************************************************************
    public void extractRXVersion()
    {
        var text  = new StringBuilder();
        // Reads 16 bytes starting 0x90 before the end: up to 8 name characters, stopping at a zero
        // byte, then a 4-byte RAN at +8 and a 4-byte version at +0xC.
        int Begin = (int)(this.Arr.Length - 0x90);

        for (int i = 0; i < 8; i++)
        {
            char ch = (char)this.Arr[Begin + i];
            if (ch == '\x00') break;
            text.Append(ch);
        }

        var ld1 = this.Arr[Begin + 0xC];
        var ld2 = this.Arr[Begin + 0xD] << 8;
        var ld3 = this.Arr[Begin + 0xE] << 16;
        var ld4 = this.Arr[Begin + 0xF] << 24;
        // Little-endian: bytes 39 30 00 00 give 0x3039, which is 12345.
        long Vers =  ld1 | ld2 | ld3 | ld4;

        var ld11 = this.Arr[Begin + 0x8];
        var ld12 = this.Arr[Begin + 0x9] << 8;
        var ld13 = this.Arr[Begin + 0xA] << 16;
        var ld14 = this.Arr[Begin + 0xB] << 24;
        long RAN  = ld11 | ld12 | ld13 | ld14;

        RXVersion.Name = text.ToString();
        // Only the low 24 bits are kept, so 0x12345678 becomes 0x345678.
        RXVersion.RAN  = (int)(RAN  & 0xFFFFFF);
        RXVersion.Vers = (int)(Vers & 0xFFFFFF);
    }

    //*************************************************************************************
    // CRC Check: Checksumme muss 0xFF im SB ergeben
    //*************************************************************************************
    bool Check_SREC_CRC(string line)
    {
        try
        {
            int len = line.Length;
            // The count byte covers the address, data and checksum bytes. "S1030000FC" has count
            // 3, length (3+2)*2 = 10, and the bytes 03+00+00+FC sum to 0xFF. Any parse exception,
            // such as a short line or a non-hex character, reports false.
            int cnt = GetHexByte(line, 2);
            int sum = 0;
            if (len != (cnt + 2) * 2) return false;     // falsche Laenge
            for (int i = 2; i < len; i += 2) sum += GetHexByte(line, i);
            if ((sum & 0xFF) != 0xFF) return false;     // CRC nicht ok
            return true;
        }
        catch
        {
            return false;
        }
    }
    //*************************************************************************************
    // Hexinformation extrahieren 2 Zeichen -> 1 Byte im Datenpuffer ablegen
    //*************************************************************************************
    void ExtractData_SREC(string line, int first, uint adr)
    {
        // Stops two characters before the end so the checksum byte is not stored. Throws as soon
        // as an address reaches the buffer end.
        for (int i = line.Length - 2, idx = first; idx < i; idx += 2)
        {
            if (adr >= Arr.Length) throw new Exception("Databuffer too small");
            Arr[adr] = GetHexByte(line, idx);
            adr++;
        }
    }
    //*************************************************************************************
    byte GetHexDigit(char c)
    {
        if (c >= '0' && c <= '9') return (byte)(c - '0');
        if (c >= 'A' && c <= 'F') return (byte)(10 + (c - 'A'));
        if (c >= 'a' && c <= 'f') return (byte)(10 + (c - 'a'));
        throw new Exception("Hex ?");
    }
    //*************************************************************************************
    byte GetHexByte(string s, int begin)
    {
        // Two hex characters make one byte: "3F" gives 63.
        return (byte)(GetHexDigit(s[begin]) * 16 + GetHexDigit(s[begin + 1]));
    }
    //*************************************************************************************
    public void ShowUsedBlocks(Action<string> NewData, uint StartAdr, uint Size)     // Ausgabe der benutzten Blocks
    {
        // Uses neither StartAdr nor Size. The row count is Blocks.Length / BlocksPerLine, so 20
        // blocks give one row and the last 4 blocks are never shown.
        for (int lineIdx = 0; lineIdx < Blocks.Length / BlocksPerLine; lineIdx++)
        {
            int j = lineIdx * (int)BlocksPerLine;
            // The row label is the buffer position plus DataOffset, with at least four hex digits.
            string BlockAdr = "0x" + (j * BlockSize + DataOffset).ToString("X4") + ":";
            var line = new StringBuilder();
            for (int index = 0; index < BlocksPerLine; ++index)
            {
                try
                {
                    int i = j + index;
                    if (i < Blocks.Length)
                    {
                        line.Append(Blocks[i] ? "1" : "0");
                    }
                }
                catch (Exception)
                {
                }
            }

            if (NewData != null)
            {
                // Rows without any used block are not printed.
                if (line.ToString().Contains("1"))
                    NewData?.Invoke(BlockAdr + line);
            }
        }
    }
  
}

//*****************************************************************************************
//*****************************************************************************************

public class strRXVersion
{
    /// <summary>
    /// Filled by extractRXVersion. Until then Name is null and RAN and Vers are 0, and
    /// Loader.GetVersion treats RAN 0 as "no RAN in the file".
    /// </summary>
    public string Name;
    public int RAN;
    public int Vers;
}
