using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ECG
{
    /// <summary>
    /// 사용자 지정 컨트롤과 한종 결과-ST MAP결과-이 파일에서 함께 수행합니다.
    /// </summary>
    public struct STValue
    {
        /// <summary>
        /// A constructed value is valid; a default STValue, as in new STValue[6], has IsValid false
        /// and the point (0, 0).
        /// </summary>
        public STValue(double x, double y)
        {
            Pt = new Point(x, y);
            IsValid = true;
        }
        public Point Pt { get; set; }
        public bool IsValid { get; set; }
    }

    public partial class STMapControl : UserControl
    {
        private string _parameter;
        /// <summary>
        /// Amplitudes in hundredths, ordered I, II, III, aVR, aVL, aVF, V1 to V6, with aVR already
        /// negated.
        /// </summary>
        private short[] _STamp;
        /// <summary>
        /// Index i / 6 picks the grid: leads 0 to 5 go to map1Grid and leads 6 to 11 to map2Grid.
        /// </summary>
        private Grid[] _grids;

        public string Parameter
        {
            get { return _parameter; }
            set
            {
                _parameter = value;
                // The label is the UNIT resource text, a space, the parameter and a closing
                // parenthesis.
                paramLabel.Content = (Resources["UNIT"] as string) + " " + _parameter + ")";
            }
        }

        public short[] STamp
        {
            get { return _STamp; }
            set
            {
                _STamp = (short[])value.Clone();
                // aVR is drawn as -aVR at +30 degrees, so its sign is flipped in a copy of the
                // caller's array.
                _STamp[3] *= -1;
                // Each label shows the lead's map angle, its name and the value divided by 100;
                // for example, 150 appears as 1.5.
                lblI.Content = String.Format("0\nI\n({0})", _STamp[0] / 100.0);
                lblII.Content = String.Format("+60\nII\n({0})", _STamp[1] / 100.0);
                lblIII.Content = String.Format("+120\nIII\n({0})", _STamp[2] / 100.0);
                lblaVR.Content = String.Format("+30\n-aVR\n({0})", _STamp[3] / 100.0);
                lblaVL.Content = String.Format("aVL\n-30\n({0})", _STamp[4] / 100.0);
                lblaVF.Content = String.Format("+90\naVF\n({0})", _STamp[5] / 100.0);
                lblV1.Content = String.Format("+120\nV1\n({0})", _STamp[6] / 100.0);
                lblV2.Content = String.Format("+90\nV2\n({0})", _STamp[7] / 100.0);
                lblV3.Content = String.Format("+75\nV3\n({0})", _STamp[8] / 100.0);
                lblV4.Content = String.Format("+60\nV4\n({0})", _STamp[9] / 100.0);
                lblV5.Content = String.Format("+30\nV5\n({0})", _STamp[10] / 100.0);
                lblV6.Content = String.Format("0\nV6\n({0})", _STamp[11] / 100.0);
                DrawSTAmplitude();
            }
        }

        public STMapControl()
        {
            InitializeComponent();
            _grids = new Grid[] { map1Grid, map2Grid };
        }

        /// <summary>
        /// Start and end angle in radians of each lead's arc, in STamp order, spanning the sector
        /// around the angle in its label. For example, lead II runs from π/4 to 5π/12 (45° to 75°)
        /// around +60. Because WPF's y axis points down, positive angles lie below the horizontal.
        /// </summary>
        private double[,] _arcAngle = {
            {-Math.PI/12, Math.PI/12 },
            {Math.PI/4, Math.PI*5/12 },
            {Math.PI*7/12,  Math.PI*3/4},
            {Math.PI/12, Math.PI/4 },
            {-Math.PI/4, -Math.PI/12},
            {Math.PI*5/12, Math.PI*7/12},
            {Math.PI*7/12, Math.PI*3/4},
            {Math.PI*11/24, Math.PI*7/12},
            {Math.PI*3/8, Math.PI*11/24},
            {Math.PI/4, Math.PI*3/8},
            {Math.PI/12, Math.PI/4},
            {-Math.PI/12, Math.PI/12}};
        /// <summary>
        /// The arc currently shown for each lead, kept so each redraw can remove it before adding
        /// the new one.
        /// </summary>
        private UIElement[] _arcList = new UIElement[12];
        /// <summary>
        /// Ray angle of each lead's polygon vertex, equal to the angle in its label: for example,
        /// II at π/3 (60°) and V3 at 5π/12 (75°).
        /// </summary>
        private double[] _lineAngle = new double[] {0, Math.PI / 3, Math.PI * 2 / 3,
                    Math.PI / 6, -Math.PI / 6,  Math.PI / 2,
                    Math.PI * 2 / 3, Math.PI / 2, Math.PI * 5 / 12,
                    Math.PI / 3,Math.PI / 6, 0};
        /// <summary>
        /// Base arc of each map's polygons: the limb map runs from -30° to 120°, the chest map from
        /// 0° to 120°.
        /// </summary>
        private double[] _startAngle = new double[] { -Math.PI / 6, 0 },
                         _endAngle = new double[] { Math.PI * 2 / 3, Math.PI * 2 / 3 };
        /// <summary>
        /// The four polygons last drawn, indexed map * 2 + side, where side 0 is inner and negative
        /// and side 1 is outer and positive.
        /// </summary>
        private UIElement[] _polygonList = new UIElement[4];

        private void DrawSTAmplitude()
        {
            if (Properties.Settings.Default.formSTMap == 0) // Rect
                DrawSTMapRectangle();
            else
                DrawSTMapLine();
        }

        /// <summary>
        /// Draws one arc band per lead inside the ring between radius 33 and 75 of its map (limb leads in the
        /// first, chest leads in the second): positive values grow inward from the outer edge and the rest
        /// grow outward from the inner edge.
        /// </summary>
        private void DrawSTMapRectangle()
        {
            for (int i = 0; i < 12; ++i)
            {
                _grids[i / 6].Children.Remove(_arcList[i]);
                // Thickness is 7 per unit, up to 42. For example, 150 gives 1.5 * 7 = 10.5; as a
                // positive value it is centred at 75 - 5.25 = 69.75 and covers 64.5 to 75. Values
                // of 600 or more in size fill the whole ring.
                double thickness = Math.Min(Math.Abs(_STamp[i] / 100.0), 6.0) * 42.0 / 6.0;
                double rad = _STamp[i] > 0 ? 75.0 - thickness / 2.0 : 33.0 + thickness / 2.0;
                // The matrix scales the unit direction by rad and moves it to the centre (117,
                // 118).
                Matrix rMatrix = new Matrix(rad, 0, 0, rad, 117, 118);
                Point p1 = new Point(Math.Cos(_arcAngle[i, 0]), Math.Sin(_arcAngle[i, 0])) * rMatrix;
                Point p2 = new Point(Math.Cos(_arcAngle[i, 1]), Math.Sin(_arcAngle[i, 1])) * rMatrix;
                // Negative leads are drawn blue; zero and positive leads are drawn magenta, and a
                // zero value has no thickness.
                _arcList[i] = MakeArcSegment(p1, p2, rad, thickness, _STamp[i] < 0);
                _grids[i / 6].Children.Add(_arcList[i]);
            }
        }

        private Path MakeArcSegment(Point start, Point end, double radius, double thickness, bool neg)
        {
            // An open, unfilled, clockwise small arc. The stroke is centred on the path, so the
            // band covers radius ± thickness / 2. Every span in _arcAngle is 30° or less.
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                ctx.BeginFigure(start, false, false);
                ctx.ArcTo(end, new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            }
            Brush brush = neg ? Brushes.DeepSkyBlue : Brushes.Magenta;

            return new Path
            {
                Stroke = brush,
                StrokeThickness = thickness,
                Opacity = 0.5,
                Data = geometry
            };
        }

        private void DrawSTMapLine()
        {
            // The previous four polygons are removed before the new ones are added.
            RemovePolygons();

            Point[,] start = new Point[2,2], end = new Point[2,2];
            // pts[0] and pts[1] hold the inner and outer vertices of the limb leads; pts[2] and
            // pts[3] hold those of the chest leads.
            STValue[][] pts = new STValue[][] { new STValue[6], new STValue[6], new STValue[6], new STValue[6] };
            Double[] rIn = new Double[] { 33, 75 };

            Matrix[] scales = new Matrix[] {new Matrix(rIn[0],0,0,rIn[0],117,118),
                                            new Matrix(rIn[1],0,0,rIn[1],117,118)};

            // Base arc endpoints for each map, at the inner (j 0) and outer (j 1) radius.
            for (int i = 0; i < 2; i++)
            { 
                for (int j = 0; j < 2; j++)
                {
                    start[i, j] = new Point(Math.Cos(_startAngle[i]), Math.Sin(_startAngle[i])) * scales[j];
                    end[i, j] = new Point(Math.Cos(_endAngle[i]), Math.Sin(_endAngle[i])) * scales[j];
                }
            }

            for (int i = 0; i < 12; i++)
            {
                // For example, -300 gives len = 3 * 42 / 6 = 21. The inner vertex moves out to
                // radius 54 and is valid, while the outer vertex stays at 75 and is invalid. A
                // zero value leaves both vertices on their base circles, and both invalid.
                double len = Math.Min(Math.Abs(_STamp[i] / 100.0), 6) * (rIn[1] - rIn[0]) / 6.0;
                Double r1 = rIn[0] + (_STamp[i] < 0 ? len : 0.0);
                Double r2 = rIn[1] - (_STamp[i] > 0 ? len : 0.0);

                Matrix m1 = new Matrix(r1, 0, 0, r1, 117, 118);
                Matrix m2 = new Matrix(r2, 0, 0, r2, 117, 118);

                int step = i > 5 ? 2 : 0;
                pts[step][i % 6].Pt = new Point(Math.Cos(_lineAngle[i]), Math.Sin(_lineAngle[i])) * m1;
                pts[step][i % 6].IsValid = _STamp[i] < 0;
                pts[step + 1][i % 6].Pt = new Point(Math.Cos(_lineAngle[i]), Math.Sin(_lineAngle[i])) * m2;
                pts[step + 1][i % 6].IsValid = _STamp[i] > 0;
            }

            // Only the two limb sets are reordered; the chest leads V1 to V6 already run from 120°
            // down to 0°.
            for (int j=0; j < 2; j++)
            {
                ArrangeSTValue(ref pts[j]);
            }

            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j<2; j++)
                {
                    // Side j 0 is the inner blue polygon on radius 33; side j 1 is the outer
                    // magenta polygon on radius 75. The polygon index matches its vertex set.
                    var polygon = MakePolyArcSegment(start[i, j], end[i, j], rIn[j], pts[i * 2 + j], j == 0);
                    _grids[i].Children.Add(polygon);
                    _polygonList[i * 2 + j] = polygon;
                }
            }
        }

        private Path MakePolyArcSegment(Point start, Point end, double radius, STValue[] pts, bool neg) 
        {
            // Builds one filled, closed figure: the base arc clockwise from start to the 120° end,
            // straight lines through the six vertices in descending angle, and a closing edge back
            // to start. Invalid vertices sit on the base circle, so only this side's leads push
            // the outline away from it.
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                // A figure is drawn only if at least one point is valid; otherwise
                // the path stays empty.
                if (pts.Any(p => p.IsValid))
                {
                    ctx.BeginFigure(start, true, true);
                    ctx.ArcTo(end, new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
                    foreach (var pt in pts) 
                    {
                        ctx.LineTo(pt.Pt, pt.IsValid, false);
                    }
                }
            }
            Brush brush = neg ? Brushes.DeepSkyBlue : Brushes.Magenta;

            return new Path
            {
                Fill = brush,
                Opacity = 0.5,
                Data = geometry
            };
        }

        private void RemovePolygons()
        {
            for (int i=0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    _grids[i].Children.Remove(_polygonList[i * 2 + j]);
                }
            }
        }

        private void ArrangeSTValue(ref STValue[] pts)
        {
            // Reorders a limb set by descending angle so the outline runs back from the arc's 120°
            // end; the index order 2, 5, 1, 3, 0, 4 gives III 120°, aVF 90°, II 60°, aVR 30°, I 0°
            // and aVL -30°. A copy is taken first because the permutation reads entries it
            // overwrites.
            var tmp = new STValue[pts.Length];
            for (int i = 0; i < 6; i++)
            {
                tmp[i].Pt = new Point(pts[i].Pt.X, pts[i].Pt.Y);
                tmp[i].IsValid = pts[i].IsValid;
            }

            int[] idx = new int[] { 2,5,1,3,0,4};
            for (int i = 0; i < 6; i++)
            {
                pts[i].Pt = tmp[idx[i]].Pt;
                pts[i].IsValid = tmp[idx[i]].IsValid;
            }
        }
    }
}
