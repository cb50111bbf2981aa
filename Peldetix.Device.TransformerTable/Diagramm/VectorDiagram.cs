/*
 * Computes, for one winding and a clock number, the phasor diagram a view can draw: positioned
 * terminal labels, the line segments of the winding shape and a vertical offset. Both constructors
 * store their inputs and then call CreateDiagram. CreateDiagram fills Labels, Lines and YOffset
 * once, and nothing recomputes them afterwards. Geometry is expressed as Point values on a clock
 * face, each a radius level plus an hour 0 to 11 in 30 degree steps, with hour 0 on positive Y and
 * hour 3 on positive X. Every shape and label set is a fixed template drawn at hour 0 and turned
 * by the clock number through P30.
 */
using Peldetix.Device.TransformerTable.Standard;
using Peldetix.Device.TransformerTable.Transformer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldetix.Device.TransformerTable.Diagramm
{
    /// <summary>
    /// Daten zum Vektordiagramm für eine Wicklung
    /// </summary>
    [System.Diagnostics.DebuggerDisplay(@"Winding={Winding}, VectorGroup={VectorGroup}")]
    public class VectorDiagram
    {
        #region Konstruktoren
        /// <summary>
        /// Uses the given standard and terminal names rather than the global current ones. Every
        /// property must be assigned before CreateDiagram runs, because the diagram is built at
        /// once.
        /// </summary>
        public VectorDiagram(strWinding winding, Transformer.VectorGroups vectorGroup
            , WS windingSystem
            , StandardBase standard
            , TerminalNames terminalNames)
        {
            Winding = winding;
            VectorGroup = vectorGroup;
            WindingSystem = windingSystem;
            Standard = standard;
            Terminals = terminalNames;
            CreateDiagram();
        }
        /// <summary>
        /// Captures StandardManager.Actual and TerminalNames.Actual at construction, so changing
        /// those globals later leaves an existing diagram as it is.
        /// </summary>
        public VectorDiagram(strWinding winding, Transformer.VectorGroups vectorGroup, WS windingSystem)
        {
            Winding = winding;
            VectorGroup = vectorGroup;
            WindingSystem = windingSystem;
            Standard = StandardManager.Actual;
            Terminals = TerminalNames.Actual;
            CreateDiagram();
        }
        #endregion

        /// <summary>
        /// Null when the clock number is -1, or when the winding is not Sd, Cm or Zn and its
        /// terminal count is not 2, 3 or 4. Lines is null only for clock -1.
        /// </summary>
        public Label[] Labels { get; private set; }
        public Line[] Lines { get; private set; }
        public float YOffset { get; private set; }

        public strWinding Winding { get; }

        public Transformer.VectorGroups VectorGroup { get; }

        public WS WindingSystem { get; }
        public StandardBase Standard { get; }
        public TerminalNames Terminals { get; }

        #region Labels / Formeln
        /// <summary>
        /// Indexed by clock hour modulo 12. The pattern repeats every four hours, so clocks 2, 6
        /// and 10 share the largest entry.
        /// </summary>
        private static readonly float[] OffsetsY = new float[] { 0, 0.1339f, 0.5f, 0.1339f, 0, 0.1339f, 0.5f, 0.1339f, 0, 0.1339f, 0.5f, 0.1339f };

        /// <summary>
        /// None and N0 hold the same value. GetLabels tests only the level, so any point on level N
        /// becomes an empty-text label.
        /// </summary>
        public static readonly Point None = new Point(eL.N, 0);

        public static readonly Point N0 = new Point(eL.N, 0);

        public static readonly Point A1 = new Point(eL.A, 1);
        public static readonly Point A2 = new Point(eL.A, 2);
        public static readonly Point A3 = new Point(eL.A, 3);

        public static readonly Point D0 = new Point(eL.D, 0);
        public static readonly Point D4 = new Point(eL.D, 4);
        public static readonly Point D6 = new Point(eL.D, 6);
        public static readonly Point D8 = new Point(eL.D, 8);

        public static readonly Point E0 = new Point(eL.E, 0);
        public static readonly Point E4 = new Point(eL.E, 4);
        public static readonly Point E6 = new Point(eL.E, 6);
        public static readonly Point E8 = new Point(eL.E, 8);

        public static readonly Point B2 = new Point(eL.B, 2);
        public static readonly Point B6 = new Point(eL.B, 6);
        public static readonly Point Ba = new Point(eL.B, 10);

        public static readonly Point B3 = new Point(eL.B, 3);
        public static readonly Point B7 = new Point(eL.B, 7);
        public static readonly Point Bb = new Point(eL.B, 11);

        public static readonly Point T6 = new Point(eL.T, 6);

        /// <summary>
        /// Line templates at clock 0. The delta is a closed triangle through hours 0, 4 and 8 at
        /// unit radius, and the star joins the centre to the same three corners.
        /// </summary>
        private static readonly Line[] VG_D = new Line[] {
             new Line(D0,D4)
            ,new Line(D4,D8)
            ,new Line(D8,D0)
        };
        private static readonly Line[] VG_Y = new Line[] {
             new Line(N0,D4)
            ,new Line(N0,D8)
            ,new Line(N0,D0)
        };
        /// <summary>
        /// Each zigzag leg runs from a corner to a shorter B point one hour behind it (0 to 11, 4
        /// to 3, 8 to 7) and from there to the centre.
        /// </summary>
        private static readonly Line[] VG_Z = new Line[] {
             new Line(D0,Bb)
            ,new Line(Bb,N0)
            ,new Line(D4,B3)
            ,new Line(B3,N0)
            ,new Line(D8,B7)
            ,new Line(B7,N0)
        };
        private static readonly Line[] VG_S = new Line[] {
             new Line(D0,D6)
        };
        /// <summary>
        /// One full-length segment from hour 0 to a half-length point at hour 6, plus the chord
        /// between hours 4 and 8.
        /// </summary>
        private static readonly Line[] VG_T = new Line[] {
            new Line(D0,T6)
            ,new Line(D4,D8)
        };

        /// <summary>
        /// Each set gives four label positions in terminal order 0, 1, 2, 3. GetLabels turns index
        /// i into the terminal character '0'+i, so index 0 is the neutral position and None leaves
        /// that terminal unlabelled.
        /// </summary>
        private static readonly Point[] PointLabels4Zn = new Point[] { A1, E0, E4, E8 };
        private static readonly Point[] PointLabels4 = new Point[] { A2, E0, E4, E8 };
        private static readonly Point[] PointLabels3 = new Point[] { None, E0, E4, E8 };
        private static readonly Point[] PointLabels2 = new Point[] { E6, E0, None, None };
        private static readonly Point[] PointLabels3D = new Point[] { None, E0, A3, E6 };


        /// <summary>
        /// L, Ph
        /// </summary>
        public struct Point
        {
            public Point(eL l, int ph)
            {
                L = l;
                // Normalises the hour into 0..11. Adding 12 first lets rotations down to -12 wrap,
                // so ph -1 becomes 11.
                Ph = (ushort)((ph + 12) % 12);
            }

            public eL L { get; set; }
            public ushort Ph { get; set; }
            /// <summary>
            /// Hour 0 points straight up, so the cosine of hour h is the table entry for h+3, which
            /// equals sin(h+3). For example, h=0 gives 1.
            /// </summary>
            public float Cosinus => SinTab[(Ph + 3) % 12];
            public float Sinus => SinTab[(Ph + 12) % 12];
            /// <summary>
            /// Radius per level. An undefined level gives 0, like N, which puts the point at the
            /// centre.
            /// </summary>
            public float Length
            {
                get
                {
                    switch (L)
                    {
                        case eL.N: return 0;
                        case eL.A: return 0.6f;
                        case eL.B: return 0.57735f;
                        case eL.D: return 1f;
                        case eL.E: return 1.5f;
                        case eL.T: return 0.5f;
                        default: return 0;
                    }
                }
            }
            /// <summary>
            /// Example: E4 has length 1.5 and Sinus SinTab[4] = 0.866, so X is about 1.299. Its
            /// Cosinus is SinTab[7] = -0.5, so Y is -0.75.
            /// </summary>
            public float X => (Length) * Sinus;
            public float Y => (Length) * Cosinus;

            private static readonly float[] SinTab = new float[] { 0, 0.5f, 0.8660254f, 1.0f, 0.8660254f, 0.5f, 0, -0.5f, -0.8660254f, -1f, -0.8660254f, -0.5f };

            public Point P120()
            {
                return P30(4);
            }

            /// <summary>
            /// Rotates by n hours (30 degrees each) and keeps the level. The constructor wraps the
            /// result, so D8.P30(5) is D1, and P120 is the four-hour case.
            /// </summary>
            public Point P30(int n)
            {
                return new Point(L, Ph + n);
            }

            public override string ToString()
            {
                return $"{L}{Ph}";
            }
        }
        public struct Line
        {
            public Line(Point startPoint, Point endPoint)
            {
                StartPoint = startPoint;
                EndPoint = endPoint;
            }

            public Point StartPoint { get; set; }
            public Point EndPoint { get; set; }
            /// <summary>
            /// Joins segments with ':' in start-end form, e.g. "D0-D4:D4-D8:D8-D0". A null array
            /// gives an empty string.
            /// </summary>
            public static string ArrayToString(Line[] lines)
            {
                if (lines != null)
                    return string.Join(":", lines);
                return string.Empty;

            }
            public override string ToString()
            {
                return $"{StartPoint}-{EndPoint}";
            }
        }
        public class Label
        {
            public Label(string text, Point position)
            {
                Text = text;
                Position = position;
            }

            public string Text { get; set; }
            public Point Position { get; set; }
            public static string ArrayToString(Label[] labels)
            {
                // Gives space-separated position:text entries and skips labels with empty text,
                // such as those on level-N points.
                if (labels != null)
                    return string.Join(" ", labels.Where(x => !string.IsNullOrEmpty(x.Text)).Select(x => x.ToString()));
                return string.Empty;
            }
            public override string ToString()
            {
                return $"{Position}:{Text}";
            }
        }

        public enum eL : ushort
        {
            N = 0,
            A = 1,
            B = 2,
            D = 3,
            E = 4,
            T = 5
        }

        #endregion

        /// <summary>
        /// Labels and lines use VectorGroup.i as the clock number, and a value of -1 yields null
        /// for both.
        /// </summary>
        private void CreateDiagram()
        {
            Labels = GetLabels(Winding, VectorGroup.i, Terminals, WindingSystem);
            Lines = GetLines(Winding, VectorGroup.i);
            YOffset = GetOffset(Winding, VectorGroup.i);
        }
        /// <summary>
        /// Picks a four-entry position template by winding identifier, falling back to the terminal
        /// count. It then rotates the template by kz hours and names each position from
        /// terminalNames for the given winding system.
        /// </summary>
        public Label[] GetLabels(strWinding winding, int kz, TerminalNames terminalNames, WS ws)
        {
            Label[] la = new Label[4];
            if (kz == -1) return null;

            Point[] points;
            // Comparisons here are case-sensitive, whereas GetLines and GetOffset lowercase the
            // identifier first.
            if (winding.PrimId == "Sd") points = PointLabels3D;
            else if (winding.PrimId == "Cm") points = PointLabels2;
            else if (winding.PrimId == "Zn") points = PointLabels4Zn;
            else
            switch (winding.Terminals)
            {
                case 4: points = PointLabels4; break;
                case 3: points = PointLabels3; break;
                case 2: points = PointLabels2; break;
                // Any other terminal count gives no labels at all.
                default: return null;
            }

            points = Rotate(points, kz);
            // i + 48 is the character code of '0' + i, which GetTermName maps back to terminal
            // digit i. Entries whose level is N get empty text.
            for (int i = 0; i < la.Length; i++)
                if ((ushort)points[i].L == 0) la[i] = new Label(string.Empty, points[i]);
                else la[i] = new Label(terminalNames.GetTermName(ws, i + 48), points[i]);
            return la;
        }
        /// <summary>
        /// Chooses a line template by the lowercased winding identifier, and unknown identifiers
        /// draw as a star.
        /// </summary>
        public Line[] GetLines(strWinding winding, int kz)
        {
            if (kz == -1) return null;

            switch (winding.PrimId.ToLower())
            {
                case "d": return Rotate(VG_D, kz);
                case "ya":
                case "yn":
                case "y": return Rotate(VG_Y, kz);
                case "zn":
                case "z": return Rotate(VG_Z, kz);

                case "sd":
                case "sa":
                case "cm":
                case "c":
                case "s": return Rotate(VG_S, kz);
                // The T shape has only four orientations: the clock number modulo 4 selects a
                // rotation of 0, 9, 6 or 3 hours. For example, kz 5 gives rotation 9.
                case "t":
                    switch (kz)
                    {
                        case 1: case 5: case 9:
                            return Rotate(VG_T, 9);
                        case 2: case 6: case 10:
                            return Rotate(VG_T, 6);
                        case 3: case 7: case 11:
                            return Rotate(VG_T, 3);
                        default:
                            return Rotate(VG_T, 0);
                    }
                default: return Rotate(VG_Y, kz);
            }
        }
        /// <summary>
        /// Single-line shapes get offset 0. Every other shape gets the OffsetsY entry for the clock
        /// hour times the E radius 1.5, so kz 2 gives 0.5 * 1.5 = 0.75.
        /// </summary>
        private float GetOffset(strWinding winding, int kz)
        {
            if (winding == null) return 0;
            switch (winding.PrimId.ToLower())
            {
                case "c":
                case "s":
                case "sa":
                case "sd":
                case "cm":
                    return 0;
                default: return OffsetsY[(kz + 12) % 12] * E0.Length;
            }
        }

        /// <summary>
        /// Returns new arrays so the static templates stay unchanged.
        /// </summary>
        private Point[] Rotate(Point[] points, int rotation)
        {
            Point[] pts = new Point[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                pts[i] = points[i].P30(rotation);
            }
            return pts;
        }
        private Line[] Rotate(Line[] lines, int rotation)
        {
            Line[] pts = new Line[lines.Length];
            for (int i = 0; i < lines.Length; i++)
            {
                // Line is a struct, but an array element is a variable, so setting its properties
                // writes into pts itself rather than into a copy.
                pts[i].StartPoint = lines[i].StartPoint.P30(rotation);
                pts[i].EndPoint = lines[i].EndPoint.P30(rotation);
            }
            return pts;
        }

        /// <summary>
        /// Appends two entries, first the label string and then the line string.
        /// </summary>
        public void ToStringList(List<string> list)
        {
            ToStringList(list, Labels);
            ToStringList(list, Lines);
        }
        public void ToStringList(List<string> list, Label[] labels)
        {
            list.Add(Label.ArrayToString(labels));
        }
        public void ToStringList(List<string> list, Line[] lines)
        {
            list.Add(Line.ArrayToString(lines));
        }
        /// <summary>
        /// Writes a fixed sample set: D, Y and ZN windings at clocks 0 to 3, then the S winding at
        /// clocks 0 and 1, with two list entries per case.
        /// </summary>
        public void Test(List<string> list, TerminalNames termName)
        {
            foreach (var wdg in new strWinding[] { strWinding.Winding_D_, strWinding.Winding_Y_, strWinding.Winding_ZN })
            {
                for (int kz = 0; kz < 4; kz++)
                {
                    AddItem(list, wdg, kz, termName);
                }
            }
            AddItem(list, strWinding.Winding_S_, 0, termName);
            AddItem(list, strWinding.Winding_S_, 1, termName);
        }

        void AddItem(List<string> lb, strWinding winding, int kz, TerminalNames termName)
        {
            lb.Add($"{winding.PrimId}{kz}:" + Line.ArrayToString(GetLines(winding, kz)));
            // Concatenates the labels at clock 0 on the primary side with the labels at kz on the
            // secondary side, with no separator between them.
            lb.Add(Label.ArrayToString(GetLabels(winding, 0, termName, WS.Primary)) + Label.ArrayToString(GetLabels(winding, kz, termName, WS.Secondary)));
        }

    }
}
