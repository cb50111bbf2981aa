/*
 * Models one relay code, an H- or X-side terminal pairing held as a raw Value and a display name
 * Bez, linked through _Next into a ring of codes for phases A, B and C. The cyclic constructor
 * builds the other two phases by renumbering terminals 1→2→3→1 and closes the ring back to itself,
 * and Phase then walks the ring. Value2Bez derives a display name by prefixing each run of
 * terminal digits with the letter of the runtime type.
 */
using System;
using System.Text;

namespace Peldetix.Device.TransformerTable.Transformer
{
	public class RelaisCodeBase
	{
		public char Side;

		public string Value;

		public string Bez;

		public RelaisCodeBase _Next;

		public RelaisCodeBase()
		{
			Side = '?';
			Bez = string.Empty;
			Value = string.Empty;
			_Next = null;
		}

		public RelaisCodeBase(string value, string bez)
		{
			Value = value;
			// Side and _Next keep their defaults ('\0' and null) here, so Phase('B') returns null
			// unless a ring is linked later.
			Bez = bez ?? Value2Bez(value);
		}

		public RelaisCodeBase(char side, string value, string bez, Cyc cRot)
		{
			Side = side;
			Value = value;
			Bez = bez ?? Value2Bez(value);
			if (cRot == Cyc.C3)
			{
				RelaisCodeBase next;
				RelaisCodeBase nextNext;
				switch (side)
				{
				case 'H':
					// Example: Value "1-3" gives "2-1" for the next phase and "3-2" for the one
					// after.
					next = new RelaisCodeH(RelStringNext(Value), RelStringNext(Bez));
					nextNext = new RelaisCodeH(RelStringNext(RelStringNext(Value)), RelStringNext(RelStringNext(Bez)));
					break;
				case 'X':
					next = new RelaisCodeX(RelStringNext(Value), RelStringNext(Bez));
					nextNext = new RelaisCodeX(RelStringNext(RelStringNext(Value)), RelStringNext(RelStringNext(Bez)));
					break;
				default:
					throw new ArgumentException();
				}
				_Next = next;
				_Next._Next = nextNext;
				// Closes the three-element ring, so Next.Next.Next is this code again.
				_Next._Next._Next = this;
			}
		}

		public RelaisCodeBase(string Value, string Bez, RelaisCodeBase Next, RelaisCodeBase NextNext)
			: this(Value, Bez)
		{
			_Next = Next;
			_Next._Next = NextNext;
			_Next._Next._Next = this;
		}

		public RelaisCodeBase(string Value, string Bez, RelaisCodeBase Next)
			: this(Value, Bez)
		{
			_Next = Next;
			// In a two-element ring, Phase('C') wraps back to this code.
			_Next._Next = this;
		}

		public RelaisCodeBase Next => _Next;

		public RelaisCodeBase Phase(char ph)
		{
			if (ph == 'B')
			{
				return Next;
			}
			if (ph == 'C')
			{
				return Next?.Next;
			}
			// 'A' and any other letter give this code.
			return this;
		}

		public override string ToString()
		{
			return Bez ?? Value2Bez(Value);
		}

		private static string RelStringNext(string Rel)
		{
			StringBuilder stringBuilder = new StringBuilder();
			string text = Rel;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				switch (c)
				{
				case '1':
					stringBuilder.Append('2');
					break;
				case '2':
					stringBuilder.Append('3');
					break;
				case '3':
					stringBuilder.Append('1');
					break;
				default:
					stringBuilder.Append(c);
					break;
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Example on an X code: "1-23" becomes "X1-X23", with one prefix per digit run, and 0
		/// counts as a digit. This works inside base constructors because the type test sees the
		/// derived runtime type; other types get a space as prefix.
		/// </summary>
		public string Value2Bez(string value)
		{
			char c = ' ';
			if (this is RelaisCodeX)
			{
				c = 'X';
			}
			else if (this is RelaisCodeH)
			{
				c = 'H';
			}
			StringBuilder stringBuilder = new StringBuilder();
			bool afterDigit = false;
			string text = value;
			for (int i = 0; i < text.Length; i++)
			{
				switch (text[i])
				{
				case '0':
				case '1':
				case '2':
				case '3':
					if (!afterDigit)
					{
						stringBuilder.Append(c);
					}
					stringBuilder.Append(text[i]);
					afterDigit = true;
					break;
				default:
					afterDigit = false;
					stringBuilder.Append(text[i]);
					break;
				}
			}
			return stringBuilder.ToString();
		}

		public enum Cyc
		{
			C3
		}
	}
}
