/*
 * Runs a serial bootloader handshake and flash programming pass for an RX210 target over the
 * SerialPort `ser` inherited from RXLoader_RX210. StartBootLoader may send a start string through
 * SendPSOCCommand and set a deadline in RxStartedTicks. LoadFlashLoader then reopens the port,
 * waits out that deadline and wakes the target with zero bytes. It checks the CPU reply to 0x55,
 * then runs device selection, clock mode selection, bit rate change, the program/erasure
 * transition and user area selection, and finally writes each used block through _256ByteProg.
 * Most helpers write a command with SendCmd, sleep for a fixed time, read the reply byte by byte
 * and then clear the input buffer, so the target must receive them in this order. Messages go to
 * the ShowData held in sd and are filtered by Verbose.
 */
using Peldetix.Device.Driver;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Peldetix.Device.Driver.Flash
{
	public class RXBootloader_RX210 : RXLoader_RX210, IBootloader
	{
		/// <summary>
		/// Shared by all instances. LoadFlashLoader sets it to false when the target never answers,
		/// so later runs ask newBitRateSel for 19200 until something sets it back.
		/// </summary>
		public static bool FastTransfer = true;

		public enum eVerbose
		{
			Production,
			Low,
			High,
		}

		/// <summary>
		/// Set only by LoadFlashLoader. Several helpers call sd.Add without a null check, so they
		/// depend on that assignment having happened first.
		/// </summary>
		private ShowData sd;
		/// <summary>
		/// Holds an Environment.TickCount deadline set by StartBootLoader, or 0 for none. The wait
		/// loops compare with unchecked subtraction, so the deadline still expires correctly when
		/// TickCount wraps around.
		/// </summary>
		private int RxStartedTicks;
		/// <summary>
		/// Baud rate used when LoadFlashLoader reopens the port. It is put back to 19200 after a
		/// failed wake-up.
		/// </summary>
		private int baudrate = 19200;
		/// <summary>
		/// Carries one partial line of the block map from one ProgrammProgress call to the next.
		/// </summary>
		private StringBuilder sbProgress = new StringBuilder();

		/// <summary>
		/// Production enables only the block map in ProgrammProgress. Low adds status lines. High
		/// also adds command dumps and inquiry details.
		/// </summary>
		public eVerbose Verbose;


		/// <summary>
		/// Only thrown exceptions stop this sequence. The bool results of deviceSel, clkModeSel_cmd
		/// and newBitRateSel are not checked here, so later steps still run after they report a
		/// failure.
		/// </summary>
		public void LoadFlashLoader(ShowData showData, IMotHex myData)
		{
			sd = showData;
			this.ser.DiscardInBuffer();
			this.ser.ReadTimeout = 0;
			this.CloseCom();
			// Splits Vers into whole and hundredths, so a Vers of 105 prints as 1.05 because of
			// the D02 format.
			this.sd.Add(string.Format("FW: {0},{1},{2}.{3:D02}", myData.RXVersion.Name, myData.RXVersion.RAN, myData.RXVersion.Vers / 100, myData.RXVersion.Vers % 100));
			this.ser.BaudRate = this.baudrate;
			this.ser.Parity = Parity.None;
			this.OpenCom();
			// Busy-waits until the deadline that StartBootLoader set. If that method never ran,
			// RxStartedTicks is 0, and the loop exits at once.
			while (this.RxStartedTicks != 0 && unchecked(this.RxStartedTicks - Environment.TickCount) > 0)
			{
				Thread.Sleep(1);
			}
			this.ser.DiscardInBuffer();
			// Counts wake-up attempts. num drops 4, 3, 2, 1, 0 across five sends of ten zero
			// bytes, each followed by a 10 ms sleep, and the sixth pass reaches -1 and throws.
			int num = 5;
			byte[] array = new byte[10];
			this.ser.DiscardInBuffer();
			this.ser.ReadTimeout = 100;
			int num2 = 255;
			do
			{
				num--;
				if (num < 0)
				{
					// Restores the slow defaults before failing, so the next attempt opens and
					// negotiates at 19200.
					baudrate = 19200;
					FastTransfer = false;
					throw new Exception("Err 1 Could not Start BootLoader");
				}
				this.SendCmd(array, 10);
			} while (this.ser.BytesToRead == 0);
			// Drains every byte that arrived and keeps only the last one. The handshake goes on
			// only if that last byte is 0.
			while (this.ser.BytesToRead > 0)
			{
				num2 = this.ser.ReadByte();
			}
			if (num2 != 0)
			{
				throw new Exception("Err 2 Could not Start BootLoader");
			}
			// Sends 0x55 and sleeps 20 ms. A reply of 0xE6 is accepted as RX210, 0xC1 is reported
			// as RX660, and anything else throws.
			this.SendCmd(85, 20);
			try
			{
				num2 = this.ser.ReadByte();
			}
			catch
			{
				throw new Exception("Err 3a Rx: No answer to cmd 55h ");
			}
			if (num2 == 193)
			{
				this.sd.Add("CPU Detected: RX660");
				throw new Exception("Err 3 Wrong CPU RX660");
			}
			if (num2 != 230)
			{
				throw new Exception("Err 3 host did not receive E6h ");
			}
			this.sd.Add("CPU Detected: RX210");
			// The four-byte device code from the inquiry is sent back by deviceSel. The mode byte
			// returned by clkModeInq is likewise passed straight to clkModeSel_cmd.
			byte[] array2 = this.supportetDevInq();
			this.deviceSel(array2);
			this.clkModeSel_cmd(this.clkModeInq());
			if (RXBootloader_RX210.FastTransfer)
			{
				// After this call, newBitRateSel has switched the host port to the new rate only
				// if the target acknowledged twice. Otherwise the port stays at the old rate.
				this.newBitRateSel(H8Board.SP_Transfer.Baudrate);
			}
			else
			{
				this.newBitRateSel(19200);
			}
			this.progErasureStateTransition_Cmd();
			this.bootProgStatusInq();
			this.userDataAreaProgSel();
			this.bootProgStatusInq();
			// A single buffer is reused for every block. It is fully overwritten before each write
			// because exactly BlockSize bytes are copied each time.
			byte[] array3 = new byte[myData.BlockSize];
			int num3 = 0;
			for (uint num4 = 0u; num4 < myData.Blocks.Length; num4++)
			{
				bool flag = myData.Blocks[num4];
				// Example: with BlockSize 256, block 3 starts at offset 768 in Arr, and the target
				// address is 768 plus DataOffset.
				uint num5 = num4 * myData.BlockSize;
				uint num6 = num5 + myData.DataOffset;
				// Called for every block, written or not, so the progress map shows skipped blocks
				// as dots.
				this.ProgrammProgress(num4, num6, myData.Blocks[num4], myData.BlocksPerLine);
				if (!flag)
				{
					continue;
				}
				for (uint num7 = 0u; num7 < myData.BlockSize; num7++)
				{
					array3[num7] = myData.Arr[num5 + num7];
				}
				this._256ByteProg(num6, array3);
				num3++;
				// Percentage of written blocks using integer division. For example, 5 written of
				// 20 used gives 25.
				this.OnEventProgress(100 * num3 / myData.UsedBlocks);
			}
		}

		/// <summary>
		/// Sends 0x20 and expects 0x30. It then skips two bytes, reads two length-prefixed fields
		/// and one trailing byte. The first four bytes of the first field become the device code,
		/// so that field must hold at least four bytes. On any other reply it returns four zeros
		/// and dumps the pending input.
		/// </summary>
		private byte[] supportetDevInq()
		{
			this.ser.DiscardInBuffer();
			this.SendCmd(32, 30);
			byte[] array = new byte[4];
			this.ser.ReadTimeout = 30;
			byte b = (byte)this.ser.ReadByte();
			if (b == 48)
			{
				this.ser.ReadByte();
				this.ser.ReadByte();
				byte new_0 = (byte)this.ser.ReadByte();
				byte[] array2 = this.ReadBuf(new_0);
				byte new_1 = (byte)this.ser.ReadByte();
				byte[] array3 = this.ReadBuf(new_1);
				this.ser.ReadByte();
				array[0] = array2[0];
				array[1] = array2[1];
				array[2] = array2[2];
				array[3] = array2[3];
				if (this.Verbose == eVerbose.High)
				{
					string string_ = Encoding.ASCII.GetString(array2, 0, array2.Length);
					string string_2 = Encoding.ASCII.GetString(array3, 0, array3.Length);
					this.sd.Add("supportetDevInq");
					this.sd.Add(string.Format("DC1:{0}", string_));
					this.sd.Add(string.Format("DC2:{0}", string_2));
					// Prints each of the four bytes as a decimal number, with no separators
					// between them.
					this.sd.Add(string.Format("Device Code is: {0}{1}{2}{3}", array[0], array[1], array[2], array[3]));
				}
				this.ser.DiscardInBuffer();
			}
			else
			{
				this.sd.Add("supportetDevInq");
				this.ShowInputBuffer(b, null);
			}
			return array;
		}

		/// <summary>
		/// Builds a frame of 0x10, a length of 4, the device code and a checksum. It returns true
		/// on 0x06. On 0x90 the next byte is decoded as the error, and any other reply dumps the
		/// frame and the pending input.
		/// </summary>
		private bool deviceSel(byte[] devCode)
		{
			this.ser.DiscardInBuffer();
			byte[] array = new byte[7];
			array[0] = 16;
			array[1] = 4;
			array[2] = devCode[0];
			array[3] = devCode[1];
			array[4] = devCode[2];
			array[5] = devCode[3];
			this.CalcCheckSum(array);
			if (this.Verbose == eVerbose.High)
			{
				this.sd.Add("deviceSel");
				this.sd.Add(WriteBuffer("Cmd:", array));
			}
			this.SendCmd(array, 30);
			int num = this.ser.ReadByte();
			if (num == 6)
			{
				return true;
			}
			if (num == 144)
			{
				int num2 = this.ser.ReadByte();
				switch (num2)
				{
				case 17:
					this.sd.Add("Send Device Code: Checksum error");
					break;
				case 33:
					this.sd.Add("Send Device Code: Device code error");
					break;
				default:
					this.sd.Add(string.Format("Send Device Code: Unknown error 0x{0:X2}", num2));
					break;
				}
			}
			else
			{
				this.sd.Add("deviceSel");
				this.ShowInputBuffer(num, array);
			}
			this.ser.DiscardInBuffer();
			return false;
		}

		/// <summary>
		/// Sends 0x21 and expects 0x31. It skips one byte and returns the next as the clock mode,
		/// or 0 if the reply differs. sd is null-checked, so this may run before LoadFlashLoader.
		/// </summary>
		public byte clkModeInq()
		{
			byte result = 0;
			this.SendCmd(33, 20);
			byte b = (byte)this.ser.ReadByte();
			if (b == 49)
			{
				this.ser.ReadByte();
				result = (byte)this.ser.ReadByte();
				this.ser.DiscardInBuffer();
				if (this.sd != null && this.Verbose == eVerbose.High)
				{
					this.sd.Add(string.Format("Supported Clock Mode: {0}", result));
				}
			}
			return result;
		}

		/// <summary>
		/// Builds a frame of 0x11, a length of 1, the mode and a checksum. It returns true only on
		/// 0x06. On 0x91 the following error byte is read and dropped.
		/// </summary>
		private bool clkModeSel_cmd(byte clkMode)
		{
			bool result = false;
			byte[] array = new byte[4];
			array[0] = 17;
			array[1] = 1;
			array[2] = clkMode;
			this.CalcCheckSum(array);
			this.SendCmd(array, 20);
			switch (this.ser.ReadByte())
			{
			case 6:
				result = true;
				break;
			case 145:
				this.ser.ReadByte();
				break;
			}
			this.ser.DiscardInBuffer();
			return result;
		}

		/// <summary>
		/// Collects the size byte and the bytes it counts; the checksum after them is read and
		/// discarded.
		/// </summary>
		public byte[] multiplRatioInq()
		{
			List<byte> list = new List<byte>();
			this.SendCmd(34, 20);
			// On a reply other than 0x32 the list stays empty, so an empty array is returned and
			// only the header is logged.
			if (this.ser.ReadByte() == 50)
			{
				int size = this.ser.ReadByte();
				list.Add((byte)size);
				for (int i = 0; i < size; i++)
				{
					list.Add((byte)this.ser.ReadByte());
				}
				this.ser.ReadByte();
			}
			this.ser.DiscardInBuffer();
			if (this.sd != null)
			{
				this.sd.Add("Multiplication Ratio Inquiry:");
				int num = 0;
				foreach (byte item2 in list)
				{
					this.sd.Add(string.Format("Byte[{0}]: {1}", num++, item2));
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// Sends 0x23 and expects 0x33. It reads eight bytes as four big-endian 16-bit values, so
		/// 0x03 followed by 0xE8 prints as 1000. The array stays all zeros on another reply.
		/// </summary>
		public byte[] operatingFreqInq()
		{
			byte[] array = new byte[8];
			this.SendCmd(35, 30);
			if (this.ser.ReadByte() == 51)
			{
				array[0] = (byte)this.ser.ReadByte();
				array[1] = (byte)this.ser.ReadByte();
				array[2] = (byte)this.ser.ReadByte();
				array[3] = (byte)this.ser.ReadByte();
				array[4] = (byte)this.ser.ReadByte();
				array[5] = (byte)this.ser.ReadByte();
				array[6] = (byte)this.ser.ReadByte();
				array[7] = (byte)this.ser.ReadByte();
			}
			this.ser.DiscardInBuffer();
			if (this.sd != null)
			{
				this.sd.Add(string.Format("Operating Freq. Inquiry:"));
				this.sd.Add(string.Format("a) Min freq: {0}", array[0] * 256 + array[1]));
				this.sd.Add(string.Format("   Max freq: {0}", array[2] * 256 + array[3]));
				this.sd.Add(string.Format(""));
				this.sd.Add(string.Format("b) Min freq: {0}", array[4] * 256 + array[5]));
				this.sd.Add(string.Format("   Max freq: {0}", array[6] * 256 + array[7]));
			}
			return array;
		}

		/// <summary>
		/// Sends 0x24 and expects 0x34. array[0] keeps the second byte after the reply. The next
		/// eight bytes are the start and end addresses, four bytes each, and they are logged in
		/// unpadded hex.
		/// </summary>
		private byte[] uBootAreaInfoInq()
		{
			this.ser.DiscardInBuffer();
			Thread.Sleep(10);
			byte[] array = new byte[9];
			this.SendCmd(36, 30);
			if (this.ser.ReadByte() == 52)
			{
				array[0] = (byte)this.ser.ReadByte();
				array[0] = (byte)this.ser.ReadByte();
				array[1] = (byte)this.ser.ReadByte();
				array[2] = (byte)this.ser.ReadByte();
				array[3] = (byte)this.ser.ReadByte();
				array[4] = (byte)this.ser.ReadByte();
				array[5] = (byte)this.ser.ReadByte();
				array[6] = (byte)this.ser.ReadByte();
				array[7] = (byte)this.ser.ReadByte();
				array[8] = (byte)this.ser.ReadByte();
				if (this.sd != null)
				{
					this.sd.Add(string.Format("User Boot Area count: {0}", DecToHex(array[0])));
					this.sd.Add(string.Format("User Boot Start Adr:  {0} {1} {2} {3}", DecToHex(array[1]), DecToHex(array[2]), DecToHex(array[3]), DecToHex(array[4])));
					this.sd.Add(string.Format("User Boot End Adr:    {0} {1} {2} {3}", DecToHex(array[5]), DecToHex(array[6]), DecToHex(array[7]), DecToHex(array[8])));
				}
			}
			else if (this.sd != null)
			{
				this.sd.Add("Error: Could not read User Boot Area Information");
			}
			this.ser.DiscardInBuffer();
			return array;
		}

		/// <summary>
		/// Sends 0x25 and expects 0x35. It skips one byte, then reads a count and four start and
		/// four end address bytes. Unlike the boot area inquiry, the error branch calls sd.Add
		/// without a null check.
		/// </summary>
		private byte[] uAreaInfoInq()
		{
			this.ser.DiscardInBuffer();
			Thread.Sleep(20);
			byte[] array = new byte[9];
			this.SendCmd(37, 20);
			if (this.ser.ReadByte() == 53)
			{
				this.ser.ReadByte();
				array[0] = (byte)this.ser.ReadByte();
				array[1] = (byte)this.ser.ReadByte();
				array[2] = (byte)this.ser.ReadByte();
				array[3] = (byte)this.ser.ReadByte();
				array[4] = (byte)this.ser.ReadByte();
				array[5] = (byte)this.ser.ReadByte();
				array[6] = (byte)this.ser.ReadByte();
				array[7] = (byte)this.ser.ReadByte();
				array[8] = (byte)this.ser.ReadByte();
				if (this.Verbose == eVerbose.High)
				{
					this.sd.Add(string.Format("User Area Count:     {0}", DecToHex(array[0])));
					this.sd.Add(string.Format("User Area Start Adr: {0} {1} {2} {3}", DecToHex(array[1]), DecToHex(array[2]), DecToHex(array[3]), DecToHex(array[4])));
					this.sd.Add(string.Format("User Area End Adr:   {0} {1} {2} {3}", DecToHex(array[5]), DecToHex(array[6]), DecToHex(array[7]), DecToHex(array[8])));
				}
			}
			else
			{
				this.sd.Add("Error: Could not read User Area Information");
			}
			this.ser.DiscardInBuffer();
			return array;
		}

		/// <summary>
		/// Sends 0x26 and expects 0x36. After three header bytes, whose third is returned as the
		/// block count, it collects bytes until none are pending at that moment. It logs them in
		/// groups of four, alternating start and end addresses. It returns 0 on another reply.
		/// </summary>
		private int ereasBlockInfoInq()
		{
			this.ser.DiscardInBuffer();
			Thread.Sleep(20);
			byte[] array = new byte[3];
			List<byte> list = new List<byte>();
			this.SendCmd(38, 20);
			if (this.ser.ReadByte() == 54)
			{
				array[0] = (byte)this.ser.ReadByte();
				array[1] = (byte)this.ser.ReadByte();
				array[2] = (byte)this.ser.ReadByte();
				if (this.sd != null)
				{
					this.sd.Add(string.Format("Number of erasure blocks in the user area: {0}", array[2]));
				}
				do
				{
					list.Add((byte)this.ser.ReadByte());
				}
				while (this.ser.BytesToRead != 0);
				int num = 1;
				int num2 = 1;
				string text = "";
				foreach (byte item in list)
				{
					text = text + DecToHex(item) + " ";
					if (num % 4 == 0)
					{
						// num2 alternates 1, 2, 3, so groups 1, 3, 5 are labelled start and groups
						// 2, 4 are labelled end.
						string arg = ((num2 % 2 != 0) ? "start" : "  end");
						if (this.sd != null)
						{
							this.sd.Add(string.Format(arg + "address: " + text));
						}
						text = "";
						num2++;
					}
					num++;
				}
			}
			else if (this.sd != null)
			{
				this.sd.Add("Error: Could not read Erasure Block Adresses");
			}
			this.ser.DiscardInBuffer();
			return array[2];
		}

		/// <summary>
		/// Sends 0x27 and expects 0x37. It skips one byte and returns the next two. Any other reply
		/// goes to isCmdError, whose text is discarded here.
		/// </summary>
		private char[] progSizeInq()
		{
			char[] array = new char[2];
			this.SendCmd(39, 20);
			byte b = (byte)this.ser.ReadByte();
			if (b == 55)
			{
				this.ser.ReadByte();
				array[0] = (char)this.ser.ReadByte();
				array[1] = (char)this.ser.ReadByte();
				this.ser.DiscardInBuffer();
				if (this.Verbose == eVerbose.High)
				{
					string arg = DecToHex(array[0]);
					string arg2 = DecToHex(array[1]);
					this.sd.Add("Programming Size Inquiry:");
					this.sd.Add(string.Format("Programming Size: {0}", HexToDec(arg + arg2)));
				}
			}
			else
			{
				this.isCmdError(b);
			}
			return array;
		}

		/// <summary>
		/// Sends the bit rate in hundreds as two big-endian bytes. For example, 115200 becomes 1152
		/// = 0x0480, giving bytes 0x04 and 0x80. The remaining fixed bytes are sent as given, then
		/// the checksum. Frame length is 10: command, size 7, seven data bytes and the checksum.
		/// </summary>
		public bool newBitRateSel(int newBitrate)
		{
			this.ser.DiscardInBuffer();
			Thread.Sleep(20);
			bool result = false;
			byte[] array = new byte[10];
			string text = "";
			uint num = (uint)newBitrate / 100u;
			array[0] = 63;
			array[1] = 7;
			array[2] = (byte)(num >> 8);
			array[3] = (byte)num;
			array[4] = 12;
			array[5] = 128;
			array[6] = 2;
			array[7] = 1;
			array[8] = 1;
			this.CalcCheckSum(array);
			this.SendCmd(array, 20);
			if (this.Verbose == eVerbose.High)
			{
				this.sd.Add("newBitRateSel");
				this.sd.Add(WriteBuffer("Cmd: ", array));
			}
			byte b = (byte)this.ser.ReadByte();
			switch (b)
			{
			case 6:
			{
				// After 0x06 the host switches its own port to the new rate, waits 20 ms and sends
				// 0x06. The target must echo 0x06 at the new rate for the call to return true.
				this.ser.BaudRate = newBitrate;
				Thread.Sleep(20);
				this.SendCmd(6, 20);
				b = (byte)this.ser.ReadByte();
				if (b == 6)
				{
					result = true;
					// Rebuilds the rate from the sent bytes, so 0x04, 0x80 gives 1152 × 100 =
					// 115200. Any remainder below 100 in the requested rate is not shown.
					int num2 = (array[2] * 256 + array[3]) * 100;
					text = "New bit rate set to " + num2;
				}
				else
				{
					text = "New Bit Rate Selection: An error occured while setting new bitrate";
				}
				break;
			}
			case 128:
				b = (byte)this.ser.ReadByte();
				text = $"Invalid Command {b:X02}";
				break;
			default:
				// 0xBF error texts are always logged here. With High verbosity the same text is
				// logged a second time below.
				if (b == 191)
				{
					switch ((byte)this.ser.ReadByte())
					{
					case 17:
						text = "Checksum error (0x11)";
						break;
					case 36:
						text = "Bit rate selection error (0x24)";
						break;
					case 37:
						text = "Input frequency error (0x25)";
						break;
					case 38:
						text = "Multiple ratio error (0x26)";
						break;
					case 39:
						text = "Operating frequency error (0x27)";
						break;
					default:
						text = "Undefined error";
						break;
					}
					this.sd.Add(text);
				}
				else
				{
					text = "New Bit Rate Selection: Could not set new bitrate";
				}
				break;
			}
			if (this.Verbose == eVerbose.High)
			{
				this.sd.Add(text);
			}
			return result;
		}

		/// <summary>
		/// Sends 0x40 and waits up to 1500 ms for the first reply byte. If none arrives, ReadByte
		/// still waits the port's ReadTimeout and then throws TimeoutException. All other outcomes
		/// are only logged, regardless of Verbose.
		/// </summary>
		private void progErasureStateTransition_Cmd()
		{
			this.SendCmd(64, 0);
			this.WaitSerial(1500);
			string text;
			byte b;
			switch (b = (byte)this.ser.ReadByte())
			{
			case 38:
				text = "Flash erased";
				break;
			case 22:
				text = "Prog/Erasure State Transition: ID code protection enabled";
				break;
			case 192:
			{
				byte b2 = (byte)this.ser.ReadByte();
				text = b.ToString() + "|" + b2 + " faild to complete erasure due to error";
				break;
			}
			case 128:
				b = (byte)this.ser.ReadByte();
				text = $"Invalid Command {b:X02}";
				break;
			default:
				text = $"Program/Erasure State Transition failed: 0x{b:X02}";
				break;
			}
			this.ser.DiscardInBuffer();
			this.sd.Add(text);
		}

		/// <summary>
		/// Sends 0x4F and always reads four bytes: the reply, one skipped byte, the status and the
		/// error code. They are decoded only when the reply is 0x5F, otherwise both texts stay "not
		/// available".
		/// </summary>
		private void bootProgStatusInq()
		{
			string text = "not available";
			string text2 = "not available";
			this.SendCmd(79, 20);
			byte num = (byte)this.ser.ReadByte();
			this.ser.ReadByte();
			byte b = (byte)this.ser.ReadByte();
			byte b2 = (byte)this.ser.ReadByte();
			if (num == 95)
			{
				switch (b)
				{
				case 17:
					text = "0x11: Waiting for device selection";
					break;
				case 18:
					text = "0x12: Waiting for clock mode selection";
					break;
				case 19:
					text = "0x13: Waiting for bit rate selection";
					break;
				case 31:
					text = "0x1F: Waiting for transition to prog/erasure wait";
					break;
				case 49:
					text = "0x31: Erasing the user area/user boot area";
					break;
				case 63:
					text = "0x3F: Waiting for a programming/erasure command";
					break;
				case 79:
					text = "0x4F: Waiting for reception of programming data";
					break;
				case 95:
					text = "0x5F: Waiting for erasure block specification";
					break;
				default:
					text = "Undefined status";
					break;
				}
				switch (b2)
				{
				case 0:
					text2 = "";
					break;
				case 17:
					text2 = "Error 0x11: Checksum error";
					break;
				case 33:
					text2 = "Error 0x21: Incorrect device code error";
					break;
				case 34:
					text2 = "Error 0x22: Incorrect clock mode error";
					break;
				case 36:
					text2 = "Error 0x24: Bit rate selection error";
					break;
				case 37:
					text2 = "Error 0x25: Input frequency error";
					break;
				case 38:
					text2 = "Error 0x26: Multiplication ratio error";
					break;
				case 39:
					text2 = "Error 0x27: Operating frequency error";
					break;
				case 41:
					text2 = "Error 0x29: Block number error";
					break;
				case 42:
					text2 = "Error 0x2A: Address error";
					break;
				case 43:
					text2 = "Error 0x2B: Data size error";
					break;
				case 81:
					text2 = "Error 0x51: Erasure error";
					break;
				case 82:
					text2 = "Error 0x52: Incomplete erasure error";
					break;
				case 83:
					text2 = "Error 0x53: Programming error";
					break;
				case 84:
					text2 = "Error 0x54: Selection error";
					break;
				case 128:
					text2 = "Error 0x80: Command error";
					break;
				case 255:
					text2 = "Error 0xFF: Bit rate adjustment confirmation error";
					break;
				default:
					text2 = "Undefined error occured";
					break;
				}
			}
			this.ser.DiscardInBuffer();
			if (this.Verbose != eVerbose.Production)
			{
				this.sd.Add(string.Format("Status {0}   {1}", text, text2));
			}
		}

		/// <summary>
		/// Frame: 0x60, a size of 16, a zero byte, up to 15 characters of idcode, zero padding and
		/// a checksum at index 18. Longer strings are cut at 15 characters, and each char keeps
		/// only its low 8 bits.
		/// </summary>
		public bool ID_CodeCheck(string idcode)
		{
			byte[] array = new byte[19];
			bool result = false;
			array[0] = 96;
			array[1] = 16;
			array[2] = 0;
			int num = 0;
			string text = idcode;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (num >= 15)
				{
					break;
				}
				array[3 + num] = (byte)c;
				num++;
			}
			this.CalcCheckSum(array);
			this.SendCmd(array, 40);
			byte b = (byte)this.ser.ReadByte();
			switch (b)
			{
			case 6:
				result = true;
				break;
			case 224:
				// On 0xE0 the following error byte is read and discarded, and the result stays
				// false.
				this.ser.ReadByte();
				break;
			default:
				this.sd.Add(string.Format("Command Error in ID_CodeCheck(): {0}", this.isCmdError(b)));
				break;
			}
			this.ser.DiscardInBuffer();
			return result;
		}

		/// <summary>
		/// Sends 0x42 and reports the reply only in the log. The returned value is false in both
		/// branches.
		/// </summary>
		private bool userBootAreaProgSel()
		{
			this.SendCmd(66, 20);
			byte b = (byte)this.ser.ReadByte();
			string text;
			if (b == 6)
			{
				text = "User Boot Area Prog Selection: ready and waiting for data";
			}
			else
			{
				text = "Undefined User Boot Area Selection error: " + b;
			}
			if (this.Verbose != eVerbose.Production)
			{
				this.sd.Add(text);
			}
			return false;
		}

		/// <summary>
		/// Sends 0x43. A reply other than 0x06 is only logged, so LoadFlashLoader goes on to the
		/// block writes.
		/// </summary>
		private void userDataAreaProgSel()
		{
			this.SendCmd(67, 20);
			byte b = (byte)this.ser.ReadByte();
			string text;
			if (b == 6)
			{
				text = "User/Data Area Prog Selection: ready and waiting for data";
			}
			else
			{
				text = "Undefined User/Data Area Prog Selection error: " + b;
			}
			if (this.Verbose != eVerbose.Production)
			{
				this.sd.Add(text);
			}
		}

		/// <summary>
		/// Frame of 262 bytes: 0x50, four big-endian address bytes, 256 data bytes and a checksum.
		/// Address 0x0000F800 becomes 00 00 F8 00. datain longer than 256 bytes overruns the frame,
		/// and shorter input leaves zeros in the rest.
		/// </summary>
		private void _256ByteProg(uint startadr, byte[] datain)
		{
			byte[] array = new byte[262];
			byte b = 0;
			array[0] = 80;
			array[1] = (byte)((startadr >> 24) & 0xFF);
			array[2] = (byte)((startadr >> 16) & 0xFF);
			array[3] = (byte)((startadr >> 8) & 0xFF);
			array[4] = (byte)(startadr & 0xFF);
			for (int i = 0; i < datain.Length; i++)
			{
				array[5 + i] = datain[i];
			}
			this.CalcCheckSum(array);
			this.ser.Write(array, 0, array.Length);
			// Waits up to 150 ms for the reply. On timeout ReadByte waits ReadTimeout more, and
			// the TimeoutException is logged and rethrown.
			this.WaitSerial(150);
			try
			{
				b = (byte)this.ser.ReadByte();
			}
			catch (TimeoutException)
			{
				this.sd.Add("Programming Error: TimeOut ");
				throw;
			}
			if (b != 6)
			{
				// 0xD0 is followed by an error code that is decoded for the log. Unknown codes are
				// not logged, but every reply other than 0x06 throws.
				if (b == 208)
				{
					this.WaitSerial(2);
					switch ((byte)this.ser.ReadByte())
					{
					case 17:
						this.sd.Add("Programming Error: Checksum error");
						break;
					case 42:
						this.sd.Add("Programming Error: Address error (specified address is not in the target area)");
						break;
					case 83:
						this.sd.Add("Programming Error: Programming cannot be done due to a programming error");
						break;
					}
					throw new Exception("Programming Error");
				}
				this.sd.Add("Command error while programming: 0x" + this.isCmdError(b));
				throw new Exception("Programming Error");
			}
			this.ser.DiscardInBuffer();
		}

		/// <summary>
		/// Sends 0x48 and logs the reply when Verbose is not Production. The returned value is
		/// false in both branches.
		/// </summary>
		private bool erasureSel()
		{
			this.SendCmd(72, 20);
			byte b = (byte)this.ser.ReadByte();
			string text;
			if (b == 6)
			{
				text = "Erasure Selection: ready and waiting for data";
			}
			else
			{
				text = "Erasure Selection error: " + b;
			}
			if (this.Verbose != eVerbose.Production)
			{
				this.sd.Add(text);
			}
			return false;
		}

		/// <summary>
		/// Frame: 0x58, a length of 1, the block number and a checksum. An 0xD8 reply carries an
		/// error code. An unknown code leaves the text empty.
		/// </summary>
		private bool blockErasure(byte blockNumber)
		{
			byte[] array = new byte[4];
			string text = "";
			array[0] = 88;
			array[1] = 1;
			array[2] = blockNumber;
			this.CalcCheckSum(array);
			this.SendCmd(array, 20);
			byte b;
			switch (b = (byte)this.ser.ReadByte())
			{
			case 6:
				text = "Erasure Selection: ready and waiting for data";
				break;
			case 216:
				switch ((byte)this.ser.ReadByte())
				{
				case 17:
					text = "Block Erasure: Checksum error";
					break;
				case 41:
					text = "Block Erasure: An incorrect number is specified";
					break;
				case 81:
					text = "Block Erasure: Erasure cannot be done due to an erasure error";
					break;
				}
				break;
			default:
				text = "Undefined Erasure Selection error occured: " + b;
				break;
			}
			if (this.Verbose != eVerbose.Production)
			{
				this.sd.Add(text);
			}
			return false;
		}

		/// <summary>
		/// Polls every millisecond and does not consume data. It returns the milliseconds waited,
		/// or exactly timeout when nothing arrived, and callers read afterwards.
		/// </summary>
		private int WaitSerial(int timeout)
		{
			int tickCount = Environment.TickCount;
			while (this.ser.BytesToRead == 0)
			{
				Thread.Sleep(1);
				if (Environment.TickCount - tickCount >= timeout)
				{
					return timeout;
				}
			}
			return Environment.TickCount - tickCount;
		}

		/// <summary>
		/// Only 0x80 carries a follow-up byte, which is consumed and returned as unpadded lowercase
		/// hex. For example, 0x80 then 0x0A gives "a". Any other value gives an empty string.
		/// </summary>
		private string isCmdError(int error)
		{
			string text = "";
			if (error == 128)
			{
				text = DecToHex(this.ser.ReadByte());
			}
			return text;
		}

		/// <summary>
		/// Each char becomes "0x" plus its hex digits, then the whole string is uppercased. "A" (65
		/// = 0x41) gives "0X41". Chars above 0xFF yield three or four digits with no prefix.
		/// </summary>
		private string convertAsciiTextToHex(string i_asciiText)
		{
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < i_asciiText.Length; i++)
			{
				string text = Convert.ToInt32(i_asciiText[i]).ToString("x");
				switch (text.Length)
				{
				case 1:
					stringBuilder.Append("0x0");
					break;
				case 2:
					stringBuilder.Append("0x");
					break;
				}
				stringBuilder.Append(text);
			}
			return stringBuilder.ToString().ToUpper();
		}

		private string convertByteArrayToHex(byte[] array)
		{
			string text = BitConverter.ToString(array);
			StringBuilder stringBuilder = new StringBuilder();
			string text2 = "";
			foreach (char c in text)
			{
				if (c == '-')
				{
					text2 = text2.Insert(0, "0x");
					stringBuilder.Append(text2 + " ");
					text2 = "";
				}
				else
				{
					text2 += c;
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Parses hex digits without a prefix. Non-hex input throws FormatException, and more than
		/// eight digits overflows.
		/// </summary>
		public static int HexToDec(string hexValue)
		{
			return int.Parse(hexValue, NumberStyles.HexNumber);
		}

		/// <summary>
		/// Lowercase and unpadded: 10 gives "a" and 255 gives "ff".
		/// </summary>
		public static string DecToHex(int decValue)
		{
			return $"{decValue:x}";
		}

		/// <summary>
		/// Turns each pair of hex digits into one byte, so "0A1B" gives {0x0A, 0x1B}. An odd length
		/// throws ArgumentException.
		/// </summary>
		public byte[] HexAdrToByteArray(string str)
		{
			if (str.Length % 2 != 0)
			{
				throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "HexToByteArray(): The hexvalue cannot have an odd number of digits: {0}", str));
			}
			List<byte> list = new List<byte>();
			for (int i = 0; i < str.Length; i += 2)
			{
				list.Add((byte)HexToDec(str.Substring(i, 2)));
			}
			return list.ToArray();
		}

		public RXBootloader_RX210(SerialPort _ser, TargetController _ctr)
			: base(_ser, _ctr, 2048u, 63360u)
		{
			Verbose = eVerbose.Production;
		}

		public void SetParameter()
		{
		}

		public StreamReader GetBootLoader()
		{
			return null;
		}

		public void LoadBootLoaderFromResources(ShowData sd_)
		{
		}

		/// <summary>
		/// When H8Board.BootloaderStart is 0, sends the start command and sets a deadline 220 ms
		/// ahead. It then sleeps in 10 ms steps until any current deadline has passed.
		/// LoadFlashLoader waits on the same deadline again.
		/// </summary>
		public void StartBootLoader()
		{
			if (H8Board.BootloaderStart == 0)
			{
				this.SendPSOCCommand(H8Board.Cmd_StartBoot);
				this.RxStartedTicks = Environment.TickCount + 220;
			}
			while (this.RxStartedTicks != 0 && unchecked(this.RxStartedTicks - Environment.TickCount) > 0)
			{
				Thread.Sleep(10);
			}
		}

		public void SendPSOCCommand(string cmd)
		{
			if (string.IsNullOrEmpty(cmd))
			{
				return;
			}
			// Saves the current parity and baud rate, but they are restored only if sending fails.
			TargetController.SerParameter constructor = default(TargetController.SerParameter);

			constructor.Parity = this.ser.Parity;
			constructor.Baudrate = this.ser.BaudRate;
			this.ser.Parity = H8Board.SP_PSOC.Parity;
			this.ser.BaudRate = H8Board.SP_PSOC.Baudrate;
			Thread.Sleep(20);
			try
			{
				// Estimates transmit time at ten bits per character plus 10 ms. For example, 5
				// characters at 9600 baud give 50000 / 9600 = 5, plus 10, which is 15 ms.
				int msec = cmd.Length * 10 * 1000 / this.ser.BaudRate + 10;
				this.SendString(cmd);
				Thread.Sleep(msec);
			}
			catch (Exception)
			{
				this.CloseCom();
				this.ser.Parity = constructor.Parity;
				this.ser.BaudRate = constructor.Baudrate;
				throw;
			}
			// On success the port switches to the SP_Device settings, not the saved ones, before
			// it is reopened.
			this.ser.BaudRate = H8Board.SP_Device.Baudrate;
			this.ser.Parity = H8Board.SP_Device.Parity;
			Thread.Sleep(20);
			this.OpenCom();
		}

		/// <summary>
		/// Timeout is a fixed sleep after the write so the target can answer, not a read timeout.
		/// </summary>
		private void SendCmd(byte cmd, int Timeout)
		{
			byte[] array = new byte[1] { cmd };
			this.ser.Write(array, 0, 1);
			Thread.Sleep(Timeout);
		}

		private void SendCmd(byte[] cmd, int Timeout)
		{
			this.ser.Write(cmd, 0, cmd.Length);
			Thread.Sleep(Timeout);
		}

		/// <summary>
		/// Sets the last byte so that all bytes sum to 0 modulo 256. For {0x11, 0x01, 0x02, ?} the
		/// sum is 20, so the checksum is 236 (0xEC). A sum that is already 0 modulo 256 gives 0.
		/// </summary>
		private void CalcCheckSum(byte[] buf)
		{
			int num = 0;
			for (int i = 0; i < buf.Length - 1; i++)
			{
				num += buf[i];
			}
			byte value = (byte)(256 - (byte)num);
			buf[buf.Length - 1] = value;
		}

		private string WriteBuffer(string Start, byte[] buf)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(Start);
			foreach (byte b in buf)
			{
				stringBuilder.AppendFormat("{0:X02} ", b);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Puts the already-read reply byte in front of whatever is still pending and logs both.
		/// Read errors are logged instead of thrown.
		/// </summary>
		private void ShowInputBuffer(int response, byte[] cmd)
		{
			try
			{
				byte[] array = new byte[this.ser.BytesToRead + 1];
				array[0] = (byte)response;
				this.ser.Read(array, 1, array.Length - 1);
				if (cmd != null)
				{
					this.sd.Add(WriteBuffer("Cmd: ", cmd));
				}
				this.sd.Add(WriteBuffer("Resp:", array));
			}
			catch (Exception ex)
			{
				this.sd.Add(ex.Message);
			}
		}

		/// <summary>
		/// Loops because SerialPort.Read may return fewer bytes than asked. If data stops, the
		/// port's ReadTimeout makes Read throw.
		/// </summary>
		private byte[] ReadBuf(int BytesToRead)
		{
			byte[] array = new byte[BytesToRead];
			int num = 0;
			do
			{
				num += this.ser.Read(array, num, BytesToRead - num);
			}
			while (num < BytesToRead);
			return array;
		}

		/// <summary>
		/// Draws the map only in Production. Each line begins with the 8-digit hex address of its
		/// first block and has one char per block. A line is logged only if it contains a "P". With
		/// BlocksPerLine 4, address 0x1000 and only the first block used, the line is
		/// "0x00001000:P...".
		/// </summary>
		private void ProgrammProgress(uint blk, uint Adr, bool used, uint BlocksPerLine)
		{
			if (this.Verbose != eVerbose.Production)
			{
				return;
			}
			if (blk == 0)
			{
				this.sd.Add("Programming ....");
			}
			uint num = blk % BlocksPerLine;
			if (num == BlocksPerLine - 1)
			{
				this.sbProgress.Append(used ? "P" : ".");
				if (this.sbProgress.ToString().Contains("P"))
				{
					this.sd.Add(this.sbProgress.ToString());
				}
				this.sbProgress = new StringBuilder();
			}
			else
			{
				if (num == 0)
				{
					this.sbProgress.Append("0x");
					this.sbProgress.Append(Adr.ToString("X8"));
					this.sbProgress.Append(":");
				}
				this.sbProgress.Append(used ? "P" : ".");
			}
		}
	}
}
