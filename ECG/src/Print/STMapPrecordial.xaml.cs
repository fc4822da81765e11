/*
 * Draws the precordial ST map from elements 6 to 11 of an amplitude array, given in hundredths (V1
 * to V6). The values are placed around a ring between radii 33 and 75 centred at (84,84) in
 * FigureST. Setting STamp copies the values, fills the six labels and redraws. With formSTMap set
 * to 0, each lead gets a translucent arc whose width grows with its amplitude. Any other value
 * gives two filled outlines with points between neighbouring leads: magenta for positive values
 * from the outer edge, blue for negative ones from the inner edge. Each draw removes the previous
 * shapes of that style first.
 */
using System;
using CommonLibs;

namespace ECG.Print
{
    public partial class STMapPrecordial
    {
        /// <summary>
        /// Holds a copy of the caller's array; the setter negates its element 3, even though this
        /// map uses only elements 6 to 11.
        /// </summary>
        private short[] _STamp;
        public short[] STamp
        {
            get { return _STamp; }
            set { 
                // Clone leaves the caller's array unchanged; the value must have at least 12
                // elements.
                this._STamp = (short[])value.Clone();
                this._STamp[3] *= -1;

                // Elements 6 to 11 are shown divided by 100, so 125 appears as 1.25.
                lblV1.Content = string.Format("+120\nV1\n({0})", this._STamp[6] / 100.0);
                lblV2.Content = string.Format("+90\nV2\n({0})", this._STamp[7] / 100.0);
                lblV3.Content = string.Format("+75\nV3\n({0})", this._STamp[8] / 100.0);
                lblV4.Content = string.Format("+60\nV4\n({0})", this._STamp[9] / 100.0);
                lblV5.Content = string.Format("+30\nV5\n({0})", this._STamp[10] / 100.0);
                lblV6.Content = string.Format("0\nV6\n({0})", this._STamp[11] / 100.0);

                DrawSTAmplitude();
            }
        }

        /// <summary>
        /// One row per lead, V1 to V6, with unequal spans: V1 105 to 135 degrees, V2 82.5 to 105,
        /// V3 67.5 to 82.5, V4 45 to 67.5, V5 15 to 45, V6 -15 to 15. Neighbouring arcs share their
        /// ends.
        /// </summary>
        double[,] _arcAngle = new double[,] { { 7.0 * System.Math.PI / 12.0, 3.0 * System.Math.PI / 4.0 },
                                              { 11.0 * System.Math.PI / 24.0, 7.0 * System.Math.PI / 12.0 },
                                              { 3.0 * System.Math.PI / 8.0, 11.0 * System.Math.PI / 24.0 },
                                              { 3.0 * System.Math.PI / 12.0, 3.0 * System.Math.PI / 8.0 },
                                              { System.Math.PI / 12.0, 3.0 * System.Math.PI / 12.0 },
                                              { -System.Math.PI / 12.0, System.Math.PI / 12.0 } };
        private System.Windows.UIElement[] _arcList = new System.Windows.UIElement[6];

        /// <summary>
        /// Spoke angles for V1 to V6: 120, 90, 75, 60, 30 and 0 degrees.
        /// </summary>
        double[] _lineAngle = new double[] { 2.0 * System.Math.PI / 3.0, System.Math.PI / 2.0, 5.0 * System.Math.PI / 12.0, 2.0 * System.Math.PI / 6.0, System.Math.PI / 6.0, 0.0 };
        /// <summary>
        /// Angles 105, 82.5, 67.5, 45 and 15 degrees, which match the arc boundaries, for the pairs
        /// V1/V2 through V5/V6.
        /// </summary>
        double[] _midAngle = new double[] { 7.0 * System.Math.PI / 12.0, 11.0 * System.Math.PI / 24.0, 3.0 * System.Math.PI / 8.0, 3.0 * System.Math.PI / 12.0, System.Math.PI / 12.0 };
        /// <summary>
        /// Never assigned, so it keeps 0.0 and the outlines span from 0 degrees (V6) to 120 degrees
        /// (V1).
        /// </summary>
        double _startAngle;
        double _endAngle = 2.0 * System.Math.PI / 3.0;
        double _originX = 84;
        double _originY = 84;

        private System.Windows.UIElement[] _polygonList = new System.Windows.UIElement[2];


        public STMapPrecordial()
        {
            
            InitializeComponent();

        }

        private void DrawSTAmplitude()
        {
            if (Properties.Settings.Default.formSTMap == 0) // Rectangle
                DrawSTMapRectangle();
            else // Line
                DrawSTMapLine();
        }

        private void DrawSTMapRectangle()
        {
            RemoveArcs();

            // Only elements 6 to 11 are drawn; i - 6 maps them to rows 0 to 5.
            for (int i = 6; i < 12; ++i)
            {
                // 7 pixels per unit of amplitude/100, capped at 42. For example, -80 gives 0.8 * 7
                // = 5.6.
                double thickness = Math.Min(Math.Abs(_STamp[i] / 100.0), 6.0) * 42.0 / 6.0;
                // Centres the stroke so a positive band touches radius 75 and a negative one
                // radius 33. For -80, rad = 33 + 2.8 = 35.8.
                double rad = _STamp[i] > 0 ? 75.0 - thickness / 2.0 : 33.0 + thickness / 2.0;
                System.Windows.Media.Matrix rMatrix = new System.Windows.Media.Matrix(rad, 0, 0, rad, _originX, _originY);

                System.Windows.Point p1 = new System.Windows.Point(Math.Cos(_arcAngle[i - 6, 0]), Math.Sin(_arcAngle[i - 6, 0])) * rMatrix;
                System.Windows.Point p2 = new System.Windows.Point(Math.Cos(_arcAngle[i - 6, 1]), Math.Sin(_arcAngle[i - 6, 1])) * rMatrix;

                // Negative amplitudes are drawn blue, others magenta.
                System.Windows.UIElement arcPath = MakeArcSegment(p1, p2, rad, thickness, _STamp[i] < 0);

                FigureST.Children.Add(arcPath);
                // Stored by row so RemoveArcs can take it off on the next draw.
                _arcList[i - 6] = arcPath;
            }
        }

        private void RemoveArcs()
        {
            for (int i = 0; i < 6; ++i)
                FigureST.Children.Remove(_arcList[i]);
        }

        private System.Windows.Shapes.Path MakeArcSegment(System.Windows.Point start, System.Windows.Point end, double radius, double thickness, bool neg)
        {
            System.Windows.Media.StreamGeometry streamGeometry = new System.Windows.Media.StreamGeometry();
            using (System.Windows.Media.StreamGeometryContext streamGeometryContext = streamGeometry.Open())
            {
                // Open, unfilled figure; the stroke thickness is the band's width.
                streamGeometryContext.BeginFigure(start, false, false);
                // Clockwise on this y-down screen means increasing angle, so each row lists its
                // smaller angle first.
                streamGeometryContext.ArcTo(end, new System.Windows.Size(radius, radius), 0, false, System.Windows.Media.SweepDirection.Clockwise, true, false);
            }

            System.Windows.Media.Brush brush;
            if (neg)
                brush = System.Windows.Media.Brushes.DeepSkyBlue;
            else
                brush = System.Windows.Media.Brushes.Magenta;
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path()
            {
                Stroke = brush,
                StrokeThickness = thickness,
                Opacity = 0.5,
                Data = streamGeometry
            };
            return path;
        }

        private void DrawSTMapLine()
        {
            RemovePolygons();

            System.Windows.Point[] startPoint = new System.Windows.Point[2];
            System.Windows.Point[] endPoint = new System.Windows.Point[2];

            // Index 0 is the inner outline for negative values and index 1 the outer one for
            // positive values. Slots 0 to 5 hold V1 to V6 and slots 6 to 10 the midpoints.
            STValue[][] pts = new STValue[][] { new STValue[11], new STValue[11] };
            // The outer base circle is 75 here, the same as the arc style's outer edge.
            double[] baseRadius = new double[] { 33, 75 };

            System.Windows.Media.Matrix[] rMatrix = new System.Windows.Media.Matrix[]
                { new System.Windows.Media.Matrix(baseRadius[0], 0, 0, baseRadius[0], _originX, _originY),
                  new System.Windows.Media.Matrix(baseRadius[1], 0, 0, baseRadius[1], _originX, _originY) };

            for (int i = 0; i < 2; i++)
            {
                // Each outline starts on its base circle at 0 degrees and its arc ends at 120
                // degrees.
                startPoint[i] = new System.Windows.Point(Math.Cos(_startAngle), Math.Sin(_startAngle)) * rMatrix[i];
                endPoint[i] = new System.Windows.Point(Math.Cos(_endAngle), Math.Sin(_endAngle)) * rMatrix[i];
            }

            for (int i = 6; i < 12; ++i)
            {
                double thickness = Math.Min(Math.Abs(_STamp[i] / 100.0), 6.0) * 42.0 / 6.0;

                // A negative value moves the inner point outward from 33 by its thickness, and a
                // positive value moves the outer point inward from 75.
                double radTmpPos = baseRadius[0] + (_STamp[i] < 0 ? thickness : 0);
                double radTmpNeg = baseRadius[1] - (_STamp[i] > 0 ? thickness : 0);

                System.Windows.Media.Matrix rMatrixPos = new System.Windows.Media.Matrix(radTmpPos, 0, 0, radTmpPos, _originX, _originY);
                System.Windows.Media.Matrix rMatrixNeg = new System.Windows.Media.Matrix(radTmpNeg, 0, 0, radTmpNeg, _originX, _originY);

                // i % 6 maps elements 6 to 11 to slots 0 to 5, the same as i - 6.
                pts[0][i % 6].Pt = new System.Windows.Point(Math.Cos(_lineAngle[i - 6]), Math.Sin(_lineAngle[i - 6])) * rMatrixPos;
                // Decides whether the line to this point is stroked.
                pts[0][i % 6].IsValid = _STamp[i] < 0;

                pts[1][i % 6].Pt = new System.Windows.Point(Math.Cos(_lineAngle[i - 6]), Math.Sin(_lineAngle[i - 6])) * rMatrixNeg;
                pts[1][i % 6].IsValid = _STamp[i] > 0;
            }

            // Pairs V1/V2, V2/V3, V3/V4, V4/V5, V5/V6, summed as int.
            int[] midlead = { _STamp[6] + _STamp[7], _STamp[7] + _STamp[8], _STamp[8] + _STamp[9], _STamp[9] + _STamp[10], _STamp[10] + _STamp[11] };
            // A negative product marks a pair with opposite signs; a zero counts as agreeing.
            int[] congruence = { _STamp[6] * _STamp[7], _STamp[7] * _STamp[8], _STamp[8] * _STamp[9], _STamp[9] * _STamp[10], _STamp[10] * _STamp[11] };

            for (int i = 0; i < 5; i++)
            {
                // Integer halving: V2 = 30 and V3 = 41 give 35. V4 = 20 and V5 = -10 have opposite
                // signs, so that midpoint is set to 0.
                midlead[i] /= 2;
                if (congruence[i] < 0)
                    midlead[i] = 0;
            }

            for (int i = 0; i < 5; ++i)
            {
                double thickness = Math.Min(Math.Abs(midlead[i] / 100.0), 6.0) * 42.0 / 6.0;

                double radTmpPos = baseRadius[0] + (midlead[i] < 0 ? thickness : 0);
                double radTmpNeg = baseRadius[1] - (midlead[i] > 0 ? thickness : 0);

                System.Windows.Media.Matrix rMatrixPos = new System.Windows.Media.Matrix(radTmpPos, 0, 0, radTmpPos, _originX, _originY);
                System.Windows.Media.Matrix rMatrixNeg = new System.Windows.Media.Matrix(radTmpNeg, 0, 0, radTmpNeg, _originX, _originY);

                pts[0][i + 6].Pt = new System.Windows.Point(Math.Cos(_midAngle[i]), Math.Sin(_midAngle[i])) * rMatrixPos;
                // With <= and >=, a zero midpoint counts as valid for both outlines.
                pts[0][i + 6].IsValid = midlead[i] <= 0;

                pts[1][i + 6].Pt = new System.Windows.Point(Math.Cos(_midAngle[i]), Math.Sin(_midAngle[i])) * rMatrixNeg;
                pts[1][i + 6].IsValid = midlead[i] >= 0;
            }

            // Array the points in order
            for (int i = 0; i < 2; ++i)
            {
                // Reorders the points by falling angle, so each outline runs from 120 degrees back
                // to 0.
                ArrangeSTValue(ref pts[i]);
            }

            for (int i = 0; i < 2; ++i)
            {
                // i == 0 picks the inner outline, drawn blue.
                System.Windows.UIElement polyPath = MakePolyArcSegment(startPoint[i], endPoint[i], baseRadius[i], pts[i], i == 0);

                FigureST.Children.Add(polyPath);
                _polygonList[i] = polyPath;
            }

        }

        private System.Windows.Shapes.Path MakePolyArcSegment(System.Windows.Point start, System.Windows.Point end, double radius, STValue[] pts, bool neg)
        {
            System.Windows.Media.StreamGeometry streamGeometry = new System.Windows.Media.StreamGeometry();
            using (System.Windows.Media.StreamGeometryContext streamGeometryContext = streamGeometry.Open())
            {
                // Filled, closed figure: an arc along the base circle, lines back through the
                // points, then a closing line to start.
                streamGeometryContext.BeginFigure(start, true, true);
                streamGeometryContext.ArcTo(end, new System.Windows.Size(radius, radius), 0, false, System.Windows.Media.SweepDirection.Clockwise, true, false);
                foreach (STValue stV in pts)
                {
                    // isStroked follows IsValid; smooth join is off.
                    streamGeometryContext.LineTo(stV.Pt, stV.IsValid, false);
                }
            }

            System.Windows.Media.Brush brush;
            if (neg)
                brush = System.Windows.Media.Brushes.DeepSkyBlue;
            else
                brush = System.Windows.Media.Brushes.Magenta;
            // Only Fill is set, so the shape is a translucent area.
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path()
            {
                Fill = brush,
                Opacity = 0.5,
                Data = streamGeometry
            };
            return path;
        }

        private void RemovePolygons()
        {
            // Removes the two outlines of the previous line-style draw.
            for (int i = 0; i < 2; ++i)
                FigureST.Children.Remove(_polygonList[i]);
        }

        private void ArrangeSTValue(ref STValue[] pts)
        {
            // Snapshot copy, so the in-place reordering reads the old positions; both loops assume
            // 11 points.
            STValue[] ptsSt = new STValue[pts.Length];
            for (int i = 0; i < 11; ++i)
            {
                ptsSt[i].Pt = new System.Windows.Point(pts[i].Pt.X, pts[i].Pt.Y);
                ptsSt[i].IsValid = pts[i].IsValid;
            }

            // Interleaves leads and midpoints: V1, V1/V2, V2, and so on to V6, running from 120
            // degrees down to 0.
            int[] alignOrder = { 0, 6, 1, 7, 2, 8, 3, 9, 4, 10, 5 };
            for (int i = 0; i < 11; ++i)
            {
                pts[i].Pt = ptsSt[alignOrder[i]].Pt;
                pts[i].IsValid = ptsSt[alignOrder[i]].IsValid;
            }

        }
    }
}
