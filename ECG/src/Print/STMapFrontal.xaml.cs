/*
 * Draws the frontal-plane ST map. It places six limb-lead ST amplitudes, given in hundredths,
 * around a ring between radii 33 and 75 centred at (84,84) in FigureST. Setting STamp copies the
 * values, turns aVR into -aVR, fills the six labels and redraws. The formSTMap setting picks the
 * style. With 0, each lead gets a translucent arc whose width grows with its amplitude. Any other
 * value gives two filled outlines with points between neighbouring leads: magenta for positive
 * values, from the outer edge inward, and blue for negative values, from the inner edge outward.
 * Each draw first removes the shapes the previous draw of that style added.
 */
using System;
using CommonLibs;

namespace ECG.Print
{
    public partial class STMapFrontal
    {
        /// <summary>
        /// Holds a copy of the caller's array, whose element 3 the setter negates, so the caller's
        /// aVR value stays as it is.
        /// </summary>
        private short[] _STamp;
        public short[] STamp
        {
            get { return _STamp; }
            set { 
                // Clone keeps the negation below off the caller's array; the value must have at
                // least six elements.
                this._STamp = (short[])value.Clone();
                this._STamp[3] *= -1;

                // Values are shown divided by 100, so 125 appears as 1.25; the first number in
                // each label is the lead's angle in degrees.
                lblI.Content = string.Format("0\nI\n({0})", this._STamp[0] / 100.0);
                lblII.Content = string.Format("+60\nII\n({0})", this._STamp[1] / 100.0);
                lblIII.Content = string.Format("+120\nIII\n({0})", this._STamp[2] / 100.0);
                lblaVR.Content = string.Format("+30\n-aVR\n({0})", this._STamp[3] / 100.0);
                lblaVL.Content = string.Format("aVL\n-30\n({0})", this._STamp[4] / 100.0);
                lblaVF.Content = string.Format("+90\naVF\n({0})", this._STamp[5] / 100.0);

                DrawSTAmplitude();
            }
        }

        /// <summary>
        /// One row per lead in the order I, II, III, -aVR, aVL, aVF. Each row spans 30 degrees
        /// centred on the lead's angle, so II runs from 45 to 75 degrees. Screen y grows downward,
        /// so positive angles turn clockwise and 90 degrees (aVF) points straight down.
        /// </summary>
        double[,] _arcAngle = new double[,] { { System.Math.PI / -12.0, System.Math.PI / 12.0 },
                                              { System.Math.PI / 4.0, 5.0 * System.Math.PI / 12.0 },
                                              { 7.0 * System.Math.PI / 12.0, 3.0 * System.Math.PI / 4.0 },
                                              { System.Math.PI / 12.0, System.Math.PI / 4.0 },
                                              { -System.Math.PI / 4.0, System.Math.PI / -12.0 },
                                              { 5.0 * System.Math.PI / 12.0, 7.0 * System.Math.PI / 12.0 } };
        private System.Windows.UIElement[] _arcList = new System.Windows.UIElement[6];

        /// <summary>
        /// Spoke angle of each lead in the same order: 0, 60, 120, 30, -30 and 90 degrees.
        /// </summary>
        double[] _lineAngle = new double[] { 0.0, System.Math.PI / 3.0, 2.0 * System.Math.PI / 3.0, System.Math.PI / 6.0, -System.Math.PI / 6.0, System.Math.PI / 2.0 };
        /// <summary>
        /// Angles halfway between neighbouring spokes (105, 75, 45, 15, -15 degrees), in the order
        /// of the midlead pairs III/aVF, aVF/II, II/-aVR, -aVR/I, I/aVL.
        /// </summary>
        double[] _midAngle = new double[] { 7.0 * System.Math.PI / 12.0, 5.0 * System.Math.PI / 12.0, System.Math.PI / 4.0, System.Math.PI / 12.0, -System.Math.PI / 12.0 };
        /// <summary>
        /// The line-style outlines span from -30 degrees (aVL) to 120 degrees (III), covering all
        /// six spokes.
        /// </summary>
        double _startAngle = -System.Math.PI / 6.0;
        double _endAngle = 2.0 * System.Math.PI / 3.0;
        /// <summary>
        /// Centre of the ring in FigureST coordinates.
        /// </summary>
        double _originX = 84;
        double _originY = 84;

        /// <summary>
        /// The two outlines from the last line-style draw, kept so the next draw can remove them.
        /// </summary>
        private System.Windows.UIElement[] _polygonList = new System.Windows.UIElement[2];

        public STMapFrontal()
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
            // Removes the previous arcs so repeated assignments don't stack shapes.
            RemoveArcs();

            for (int i = 0; i < 6; ++i)
            {
                // 7 pixels per unit of amplitude/100, capped at 42, the full ring width. For
                // example, 150 gives 1.5 * 7 = 10.5.
                double thickness = Math.Min(Math.Abs(_STamp[i] / 100.0), 6.0) * 42.0 / 6.0;
                // The stroke is centred on rad, so a positive band touches the outer radius 75 and
                // a negative one the inner radius 33. For 150, rad = 75 - 5.25 = 69.75; for -150,
                // rad = 33 + 5.25 = 38.25. Zero gives thickness 0 at radius 33.
                double rad = _STamp[i] > 0 ? 75.0 - thickness / 2.0 : 33.0 + thickness / 2.0;
                System.Windows.Media.Matrix rMatrix = new System.Windows.Media.Matrix(rad, 0, 0, rad, _originX, _originY);

                // Unit vector at the arc's start angle, scaled by rad and shifted to the origin by
                // rMatrix.
                System.Windows.Point p1 = new System.Windows.Point(Math.Cos(_arcAngle[i, 0]), Math.Sin(_arcAngle[i, 0])) * rMatrix;
                System.Windows.Point p2 = new System.Windows.Point(Math.Cos(_arcAngle[i, 1]), Math.Sin(_arcAngle[i, 1])) * rMatrix;

                // Negative amplitudes are drawn blue, others magenta.
                System.Windows.UIElement arcPath = MakeArcSegment(p1, p2, rad, thickness, _STamp[i] < 0);

                FigureST.Children.Add(arcPath);
                _arcList[i] = arcPath;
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
                // Open, unfilled figure: only the stroke shows, so the band's width is the stroke
                // thickness.
                streamGeometryContext.BeginFigure(start, false, false);
                // Short clockwise arc; on this y-down screen clockwise means increasing angle, so
                // start must be the row's smaller angle.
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
            // positive values. Slots 0 to 5 hold the leads and slots 6 to 10 the midpoints.
            STValue[][] pts = new STValue[][] { new STValue[11], new STValue[11] };
            // Base circles of the two outlines; the outer one is 74.5 here.
            double[] baseRadius = new double[] { 33, 74.5 };

            System.Windows.Media.Matrix[] rMatrix = new System.Windows.Media.Matrix[]
                { new System.Windows.Media.Matrix(baseRadius[0], 0, 0, baseRadius[0], _originX, _originY),
                    new System.Windows.Media.Matrix(baseRadius[1], 0, 0, baseRadius[1], _originX, _originY) };

            for (int i = 0; i < 2; i++)
            {
                // Each outline starts on its base circle at _startAngle and its arc ends at
                // _endAngle.
                startPoint[i] = new System.Windows.Point(Math.Cos(_startAngle), Math.Sin(_startAngle)) * rMatrix[i];
                endPoint[i] = new System.Windows.Point(Math.Cos(_endAngle), Math.Sin(_endAngle)) * rMatrix[i];
            }

            for (int i = 0; i < 6; ++i)
            {
                double thickness = Math.Min(Math.Abs(_STamp[i] / 100.0), 6.0) * 42.0 / 6.0;

                // A negative value moves the inner point outward from 33 by its thickness, and a
                // positive value moves the outer point inward from 74.5. Otherwise the point stays
                // on its base circle.
                double radTmpPos = baseRadius[0] + (_STamp[i] < 0 ? thickness : 0);
                double radTmpNeg = baseRadius[1] - (_STamp[i] > 0 ? thickness : 0);

                System.Windows.Media.Matrix rMatrixPos = new System.Windows.Media.Matrix(radTmpPos, 0, 0, radTmpPos, _originX, _originY);
                System.Windows.Media.Matrix rMatrixNeg = new System.Windows.Media.Matrix(radTmpNeg, 0, 0, radTmpNeg, _originX, _originY);

                pts[0][i].Pt = new System.Windows.Point(Math.Cos(_lineAngle[i]), Math.Sin(_lineAngle[i])) * rMatrixPos;
                // Decides whether the line to this point is stroked.
                pts[0][i].IsValid = _STamp[i] < 0;

                pts[1][i].Pt = new System.Windows.Point(Math.Cos(_lineAngle[i]), Math.Sin(_lineAngle[i])) * rMatrixNeg;
                pts[1][i].IsValid = _STamp[i] > 0;
            }

            // Shorts are added as int, so neither sums nor products overflow.
            int[] midlead = { _STamp[2] + _STamp[5], _STamp[5] + _STamp[1], _STamp[1] + _STamp[3], _STamp[3] + _STamp[0], _STamp[0] + _STamp[4] };
            // A negative product marks a pair with opposite signs; a zero counts as agreeing.
            int[] congruence = { _STamp[2] * _STamp[5], _STamp[5] * _STamp[1], _STamp[1] * _STamp[3], _STamp[3] * _STamp[0], _STamp[0] * _STamp[4] };

            for (int i = 0; i < 5; i++)
            {
                // Integer halving: II = 100 and aVF = 200 give 150 for the aVF/II point. II = 100
                // and -aVR = -50 have opposite signs, so that midpoint is set to 0 and stays on
                // both base circles.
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
                // Reorders the points by falling angle, so each outline runs from _endAngle back
                // to _startAngle.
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
            for (int i = 0; i < 2; ++i)
                FigureST.Children.Remove(_polygonList[i]);
        }

        private void ArrangeSTValue(ref STValue[] pts)
        {
            // Snapshot copy, so the reordering reads the old positions while overwriting pts in
            // place; both loops assume 11 points.
            STValue[] ptsSt = new STValue[pts.Length];
            for (int i = 0; i < 11; ++i)
            {
                ptsSt[i].Pt = new System.Windows.Point(pts[i].Pt.X, pts[i].Pt.Y);
                ptsSt[i].IsValid = pts[i].IsValid;
            }

            // Gives III, III/aVF, aVF, aVF/II, II, II/-aVR, -aVR, -aVR/I, I, I/aVL, aVL, running
            // from 120 degrees down to -30.
            int[] alignOrder = { 2, 6, 5, 7, 1, 8, 3, 9, 0, 10, 4 };
            for (int i = 0; i < 11; ++i)
            {
                pts[i].Pt = ptsSt[alignOrder[i]].Pt;
                pts[i].IsValid = ptsSt[alignOrder[i]].IsValid;
            }

        }
    }
}
