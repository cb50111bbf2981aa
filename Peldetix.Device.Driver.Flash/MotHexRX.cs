/*
 * Holds a sparse memory image of an S-record file as fixed-size blocks in a dictionary keyed by
 * block start address, so full 32-bit addresses fit without one large buffer. Record addresses are
 * used unchanged: DataOffset is not applied. Each data byte goes to a block from GetBlock, which
 * creates missing blocks filled with 0xFF and caches the last block it returned. After loading,
 * extractRXVersion reads the name, RAN and version from fixed addresses, and ShowUsedBlocks maps
 * block presence over a given address range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Peldetix.Device.Driver.Flash;

public class MotHexRX : IMotHex
{
    /// <summary>
    /// Only blocks that received at least one data byte exist here, which is what IfBlockUsed and
    /// UsedBlocks count.
    /// </summary>
    private readonly Dictionary<uint, byte[]> dicArr;
    /// <summary>
    /// For 256-byte blocks, address 0xFFFFFF7C splits into block 0xFFFFFF00 and index 0x7C.
    /// </summary>
    public readonly uint BlockMask;
    public readonly uint IdxMask;
    /// <summary>
    /// The last block returned. Consecutive data bytes usually fall in the same block, which saves
    /// a dictionary lookup per byte.
    /// </summary>
    uint blockAdr_cached = 0;
    byte[] blockData_cached = null;
        
    public uint BlockSize       { get; set; }
    public uint DataOffset      { get; set; }
    public byte[] Arr           { get; set; }
    public bool[] Blocks        { get; set; }
    public uint BlocksPerLine   { get; set; }
    /// <summary>
    /// The block count comes from the dictionary, and Blocks stays null in this class.
    /// </summary>
    public int UsedBlocks    => dicArr.Count;

    public uint BlockFromAdr(uint Adr) => Adr & BlockMask;
    public uint IdxFromAdr(uint Adr) => Adr & IdxMask;
    public byte[] GetBlock(uint Adr) => GetBlock(Adr, false);
    public byte[] GetBlock(uint Adr, bool CreateWhenNotFound)  
    {
        uint blockAdr = BlockFromAdr(Adr);

        // The cache is reused unless the block differs, nothing is cached yet, or creation is
        // requested while the cached entry is the empty placeholder. That last case matters: a
        // read of a missing block caches an empty array, and a later write to the same block must
        // not reuse it.
        if (blockAdr != blockAdr_cached || blockData_cached == null || (CreateWhenNotFound && blockData_cached.Length == 0))
        {
            blockAdr_cached = blockAdr;
            if (dicArr.ContainsKey(blockAdr))
                blockData_cached = dicArr[blockAdr];
            else
            {
                // A new block is filled with 0xFF, the erased value, so bytes no record touches
                // read as 0xFF.
                if (CreateWhenNotFound)
                {
                    blockData_cached = new byte[BlockSize];
                    for (uint i = 0; i < BlockSize; i++) 
                        blockData_cached[i] = 0xFF;               // Buffer loeschen 
                    dicArr.Add(blockAdr_cached, blockData_cached);
                }
                else
                    blockData_cached = new byte[0];
            }
        }
        
        // For a missing block without creation, the result is an empty array rather than null, so
        // callers check Length.
        return blockData_cached;
    }

    /// <summary>
    /// With 128-, 256- and 1024-byte blocks alike, all three addresses fall in block 0xFFFFFF00, so
    /// extractRXVersion reads them from one fetched block.
    /// </summary>
    private const uint Adr_Name = 0xFFFFFF70;
    private const uint Adr_RAN  = 0xFFFFFF78;
    private const uint Adr_Vers = 0xFFFFFF7C;

    public strRXVersion RXVersion { get; set; }

    //*************************************************************************************
    public MotHexRX(int blockSize)
    {
        Blocks = null;
        RXVersion = new strRXVersion();
        BlocksPerLine = 16;

        // Sets the mask pair for the block size. 1024 is accepted here, unlike MotHex.
        switch (blockSize)
        {
            case 128:
                BlockMask = 0xFFFFFF80;
                BlockSize = 128;
                IdxMask = 0x7F;
                break;
            case 256:
                BlockMask = 0xFFFFFF00;
                BlockSize = 256;
                IdxMask = 0xFF;
                break;
            case 1024:
                BlockMask = 0xFFFFFC00;
                BlockSize = 1024;
                IdxMask = 0x3FF;
                break;
            default:
                throw new ArgumentException("Blocksize [128,256,1024]");
        }

        dicArr = new Dictionary<uint, byte[]>();
    }

    //*************************************************************************************
    // Inhalt der Motorola Srec Datei in den Datenpuffer laden
    //*************************************************************************************
    public void LoadFlashData(string FileName)  // Motorola S1 format Datei laden
    {
        if (!File.Exists(FileName)) 
            throw new Exception("File not found");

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
        if (srecin == null) return;

        do
        {
            string line = srecin.ReadLine();

            // Empty lines are skipped, including a null read at the end of the stream.
            if (string.IsNullOrEmpty(line))
                continue;

            line = line.ToUpper(); // Readline und in Grossbuchstaben wandeln.
            if (!Check_SREC_CRC(line)) throw new Exception("CRC Error");
                   
            switch (line.Substring(0, 2))               // Linkenden lesen "S0" - "S9"
            {
                case "S0":                              // Headerzeile
                    break;
                case "S7":                              // Endblock
                    break;
                case "S8":                              // Endblock
                    break;
                case "S9":                              // Endblock
                    break;

                case "S1":                              // 2 Byte Adressansatz
                    {
                        uint Abase = (uint)((GetHexByte(line, 4) << 8) + GetHexByte(line, 6));  // Basisadresse extrahieren
                        // The address is used unchanged, so the same file can fill blocks anywhere
                        // in the 32-bit range.
                        ExtractData_SREC(line, 8, Abase);                          // Adressbasis angleichen
                    };
                    break;
                case "S2":                              // 3 Byte Adressansatz
                    {
                        uint Abase2 = (uint)((GetHexByte(line, 4) << 16) + (GetHexByte(line, 6) << 8) + GetHexByte(line, 8));     // Basisadresse extrahieren
                        ExtractData_SREC(line, 10, Abase2);                                                          // Adressbasis angleichen
                        break;
                    };
                case "S3":                              // 4 Byte Adressansatz
                    {
                        uint Abase3 = (uint)((GetHexByte(line, 4) << 24) + (GetHexByte(line, 6) << 16) + (GetHexByte(line, 8) << 8) + GetHexByte(line, 10)); // Basisadresse extrahieren
                        ExtractData_SREC(line, 12, Abase3);                                                        // Adressbasis angleichen 
                        break;
                    };
            }
        } 
        while (srecin.EndOfStream == false);            // bis Datei Ende
        CheckBlocks();                                  // Bloecke checken und markieren
        extractRXVersion();
    }

    //*************************************************************************************
    // 256 Byte Block wird benutzt
    //*************************************************************************************
    public bool IfBlockUsed(uint adr)
    {
        // A block counts as used whenever it exists, even if every stored byte is 0xFF.
        return dicArr.ContainsKey(BlockFromAdr(adr));
    }
    //*************************************************************************************
    // Blocklistenbelegung checken
    //*************************************************************************************
    void CheckBlocks()
    {
    }

    //*************************************************************************************
    // A20 Version extrahieren
    //*************************************************************************************
    public void extractRXVersion()
    {
        var text    = new StringBuilder();
        // If the file has no data in this block, the version stays unset.
        var ByteArr = GetBlock(Adr_Name);
        if (ByteArr.Length == 0) return;
        // Index of the name inside the block: 0x70 for every supported size.
        var Begin   = IdxFromAdr(Adr_Name);

        for (int i = 0; i < 8; i++)
        {
            char ch = (char)ByteArr[Begin + i];
            if (ch == '\x00') break;
            text.Append(ch);
        }

        Begin = IdxFromAdr(Adr_Vers);
            
        // Little-endian 4-byte version, read from the same block at index 0x7C. It is masked below
        // to its low 24 bits.
        var ld1 = ByteArr[Begin + 0x0];
        var ld2 = ByteArr[Begin + 0x1] << 8;
        var ld3 = ByteArr[Begin + 0x2] << 16;
        var ld4 = ByteArr[Begin + 0x3] << 24;
        long Vers =  ld1 | ld2 | ld3 | ld4;

        Begin = IdxFromAdr(Adr_RAN);

        var ld11 = ByteArr[Begin + 0x0];
        var ld12 = ByteArr[Begin + 0x1] << 8;
        var ld13 = ByteArr[Begin + 0x2] << 16;
        var ld14 = ByteArr[Begin + 0x3] << 24;
        long RAN  = ld11 | ld12 | ld13 | ld14;

        RXVersion.Name = text.ToString();
        // RAN bytes at index 0x78, little-endian and masked to 24 bits, so 0x01003039 becomes
        // 12345.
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
            int cnt = GetHexByte(line, 2);
            int sum = 0;
            // Same rule as MotHex: the length must be (count+2)*2 characters, and the low byte of
            // the summed bytes must be 0xFF.
            if (len != (cnt + 2) * 2) 
                return false;               // falsche Laenge
            for (int i = 2; i < len; i += 2) 
                sum += GetHexByte(line, i);
            if ((sum & 0xFF) != 0xFF) 
                return false;               // CRC nicht ok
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
        for (int i = line.Length - 2, idx = first; idx < i; idx += 2)
        {
            // The block is fetched or created for every byte, so a record that crosses a block
            // boundary continues in the next block.
            var arr = GetBlock(adr, true);
            arr[IdxFromAdr(adr)] = GetHexByte(line, idx);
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
        return (byte)(GetHexDigit(s[begin]) * 16 + GetHexDigit(s[begin + 1]));
    }

    public void ShowUsedBlocks(Action<string> NewData, uint StartAdr, uint Size) // Ausgabe der benutzten Blocks
    {
        uint StartBlock = BlockFromAdr(StartAdr);
        // Row count is Size / BlockSize / BlocksPerLine: Size 0x10000 at 256 bytes gives 256
        // blocks and 16 rows, each covering 0x1000 bytes from a block-aligned start.
        uint Anz = (Size / BlockSize) / BlocksPerLine;
        uint BlockPortion = (uint)(BlocksPerLine * BlockSize);

        // The version prints as hundreds and a two-digit remainder: Vers 1234 shows "12.34", and
        // 105 shows "1.05".
        string s0 = $"Firmware: {RXVersion.Name},{RXVersion.RAN},{RXVersion.Vers / 100}.{RXVersion.Vers % 100:D02}" ;
        NewData?.Invoke(s0);

        for (uint j = 0; j < Anz; j++)                 // Anzahl 16 Blocks
        {
            uint BlockAdr = StartBlock + (j * BlockPortion);
            StringBuilder line = new StringBuilder();
            line.Append("0x");
            line.Append(BlockAdr.ToString("X8"));
            line.Append(":");

            bool IsUsed = false;
            for (uint i = 0; i < BlocksPerLine; i++)         // 16 BlockInformationen ausgeben 
            {
                var blkUsed = IfBlockUsed(BlockAdr);
                line.Append(blkUsed ? "X" : "." );
                
                BlockAdr += BlockSize;
                IsUsed |= blkUsed;
            }

            // Only rows with at least one present block are printed, so the firmware line can be
            // the only output.
            if (IsUsed && NewData != null)
            {
                NewData?.Invoke(line.ToString());
            }
        }
    }
}
