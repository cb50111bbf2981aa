/*
 * Splits a framed serial transfer of NumOfSegments data segments into read blocks of at most ten
 * segments and yields the byte count of each block. The first block also carries the start header,
 * and the last one takes the rest of the total, including the footer. V3 changes only the header,
 * segment header and footer sizes. The class is its own enumerator, so a foreach shares its
 * position, and Reset is needed before enumerating again.
 */
using System.Collections.Generic;
using System.IO.Ports;

namespace Peldetix.Device.Driver.DrabeDex.DRM
{
	/// <summary>
	/// Class to ease bytos to read calculation
	/// </summary>
	public class DRM_StreamV2Segmenting : IEnumerator<int>, IEnumerable<int>
	{
		public virtual int BYTES_START_HEADER { get { return 11; } }
		public virtual int BYTES_SEGMENT_DATA { get { return 600; } }
		public virtual int BYTES_SEGMENT_HEADER { get { return 6; } }
		public virtual int BYTES_STOP_FOOTER { get { return 1; } }

		public const int SegPerBlock = 10;

		public int BYTES_SEGMENT_n => BYTES_SEGMENT_DATA + BYTES_SEGMENT_HEADER;
		public int BYTES_BLOCK_1 => BYTES_START_HEADER + BYTES_BLOCK_2_n;
		public int BYTES_BLOCK_2_n => SegPerBlock * BYTES_SEGMENT_n;

		/// <summary>
		/// V2 example: 25 segments give 11 + 25 * 606 + 1 = 15162 bytes.
		/// </summary>
		public int TotalNumOfBytes => BYTES_START_HEADER + NumOfSegments * BYTES_SEGMENT_n + BYTES_STOP_FOOTER;

		public int NumOfSegments { get; private set; }

		public void CorrectNumOfSegments(int diff, bool Abs = false)
		{
			// Changes the total and so the size of the final block, even in the middle of an
			// enumeration.
			if (Abs)
				NumOfSegments = diff;
			else
				NumOfSegments += diff;
		}

		public int SegmentsToDo { get { return NumOfSegments - ActualSegment; } }

		public DRM_StreamV2Segmenting(int numOfSegments)
		{
			NumOfSegments = numOfSegments;
			Reset();
		}

		public bool MoveNext()
		{
			// With 25 V2 segments the blocks are 6071 (header plus ten segments), then 6060, then
			// 15162 - 12131 = 3031 for the last five segments and the footer.
			int rest = SegmentsToDo;
			if (rest <= 0)
				return false;
			else if (rest <= SegPerBlock)
			{
				BytesInBlock = TotalNumOfBytes - ActualBytes;
				ActualBytes += BytesInBlock;
				ActualSegment += SegmentsToDo;
			}
			else
			{
				BytesInBlock = (ActualSegment == 0) ? BYTES_BLOCK_1 : BYTES_BLOCK_2_n;
				ActualBytes += BytesInBlock;
				ActualSegment += SegPerBlock;
			}
			return true;
		}

		public void Reset()
		{
			ActualSegment = 0;
			ActualBytes = 0;
		}

		int ActualSegment;
		int ActualBytes;
		int BytesInBlock = 0;

		public int Current => BytesInBlock;
		object System.Collections.IEnumerator.Current => Current;

		public void Dispose() { }

		public System.Collections.Generic.IEnumerator<int> GetEnumerator()
		{
			return this;
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void SleepUnitBufferFull(SerialPort port)
		{
			for (int i = 0; i < SegPerBlock; i++)
			{
				// Stops waiting once the port holds at least the bytes of the block; sleeps at most ten
				// times 30 ms.
				if (BytesInBlock - port.BytesToRead <= 0)
					break;
				System.Threading.Thread.Sleep(30);
			}
		}

		public bool isByteCountStrange(int bytesAtEnd)
		{
			// Once all segments are counted, up to one byte beyond whole segments is accepted;
			// before that, the bytes after the header must be whole segments, e.g. 6071 - 11 =
			// 6060 is ten segments.
			if (SegmentsToDo == 0)
				return (bytesAtEnd - BYTES_START_HEADER - BYTES_STOP_FOOTER) % BYTES_SEGMENT_n > 1;
			else
				return (bytesAtEnd - BYTES_START_HEADER) % BYTES_SEGMENT_n != 0;
		}
	}


	/// <summary>
	/// Class to ease bytos to read calculation
	/// </summary>
	public class DRM_StreamV3Segmenting : DRM_StreamV2Segmenting
	{
		/// <summary>
		/// With these sizes a segment takes 608 bytes, and a first block takes 13 + 6080 = 6093.
		/// </summary>
		public override int BYTES_START_HEADER { get { return 13; } }
		public override int BYTES_SEGMENT_DATA { get { return 600; } }
		public override int BYTES_SEGMENT_HEADER { get { return 8; } }
		public override int BYTES_STOP_FOOTER { get { return 5; } }

		public DRM_StreamV3Segmenting(int numOfSegments) : base(numOfSegments) { }
	}
}
