using System;
using System.Printing;
using System.Windows;
using System.Windows.Media;

namespace CommonLibs
{
    /// <summary>
    /// Helpers of the wave and print screens: the grid unit is a 5-mm square (200 ms at 25 mm/s, 0.5 mV at 10 mm/mV).
    /// </summary>
    public static partial class Utils
    {
        /// <summary>
        /// Length of the given millimetres at the given dots per inch.
        /// </summary>
        public static double GetPitch(double dpi, double mm)
        {
            return dpi * mm / 25.4;
        }

        /// <summary>
        /// One 5-mm grid unit on this screen, rounded to whole device pixels.
        /// </summary>
        public static Rect GetUnitGrid(DpiScale dpi)
        {
            double width = Math.Round(GetPitch(dpi.PixelsPerInchX, 5)) / dpi.DpiScaleX;
            double height = Math.Round(GetPitch(dpi.PixelsPerInchY, 5)) / dpi.DpiScaleY;
            return new Rect(0, 0, width, height);
        }

        /// <summary>
        /// Grid units per second at the speed.
        /// </summary>
        public static int GridCountPerSecFrom(PaperSpeedEnum speed)
        {
            return speed == PaperSpeedEnum.Speed_50mm ? 10 : 5;
        }

        public static double ScaleFrom(PaperSpeedEnum speed)
        {
            return GridCountPerSecFrom(speed) / 5.0;
        }

        /// <summary>
        /// Size of the trace against 10 mm/mV; auto gain divides it by the denominator that fits the trace to its row.
        /// </summary>
        public static double ScaleFrom(SignalGainEnum gain, int autoGainDenominator)
        {
            switch (gain)
            {
                case SignalGainEnum.G5mm: return 0.5;
                case SignalGainEnum.G20mm: return 2;
                case SignalGainEnum.G40mm: return 4;
                case SignalGainEnum.GainAuto: return 1.0 / Math.Max(1, autoGainDenominator);
                default: return 1;
            }
        }

        /// <summary>
        /// Width of the wave in a view of the given width, less the left pad units, in whole grid units.
        /// </summary>
        public static double GetWaveWidth(DpiScale dpi, double viewWidth, int padUnits, PaperSpeedEnum speed)
        {
            var unit = GetUnitGrid(dpi);
            return Math.Max(1, (int)(viewWidth / unit.Width) - padUnits) * unit.Width;
        }

        /// <summary>
        /// Samples (500 per second) that a row of the given view width holds at the speed.
        /// </summary>
        public static long GetDataCountBy(DpiScale dpi, double viewWidth, int padUnits, PaperSpeedEnum speed)
        {
            var units = (long)Math.Round(GetWaveWidth(dpi, viewWidth, padUnits, speed) / GetUnitGrid(dpi).Width);
            return units * 500 / GridCountPerSecFrom(speed);
        }

        /// <summary>
        /// A margin given in device pixels, in the element's device-independent units.
        /// </summary>
        public static Thickness NewScaledThickness(Visual visual, double left, double top, double right, double bottom)
        {
            var dpi = VisualTreeHelper.GetDpi(visual);
            return new Thickness(left / dpi.DpiScaleX, top / dpi.DpiScaleY, right / dpi.DpiScaleX, bottom / dpi.DpiScaleY);
        }

        /// <summary>
        /// State of an electrode from the module's 9-bit lead-off mask (bits 0-5 V1-V6, 6-8 RA, LL, LA; 0x400 no signal)
        /// and its saturation bits (bit 0 limb electrodes, bit 1 chest electrodes).
        /// </summary>
        public static LeadStatusEnum GetLeadStatus(LeadPositionEnum position, ushort lead, byte saturation)
        {
            if (lead == 0x400)
            {
                return LeadStatusEnum.None;
            }
            bool limb = position <= LeadPositionEnum.LA;
            int bit = limb ? 6 + (int)position : (int)position - (int)LeadPositionEnum.V1;
            if ((lead & (1 << bit)) != 0)
            {
                return LeadStatusEnum.LeadFault;
            }
            return (saturation & (limb ? 1 : 2)) != 0 ? LeadStatusEnum.Saturation : LeadStatusEnum.Ok;
        }

        public static Brush GetLeadBrush(LeadStatusEnum status)
        {
            switch (status)
            {
                case LeadStatusEnum.Ok: return Brushes.LimeGreen;
                case LeadStatusEnum.Saturation: return Brushes.Gold;
                case LeadStatusEnum.LeadFault: return Brushes.Red;
                default: return Brushes.Gray;
            }
        }

        /// <summary>
        /// Label of an electrode in the notation: AHA (RA, LL, LA, V1-V6) or IEC (R, F, L, C1-C6); a pet has one chest electrode.
        /// </summary>
        public static string LeadPosition(LeadNotationEnum notation, LeadPositionEnum position, bool isVet)
        {
            string[] labels = notation == LeadNotationEnum.CEI
                ? new[] { "R", "F", "L", "C1", "C2", "C3", "C4", "C5", "C6" }
                : new[] { "RA", "LL", "LA", "V1", "V2", "V3", "V4", "V5", "V6" };
            string label = labels[(int)position];
            return isVet && position >= LeadPositionEnum.V1 ? label.Substring(0, 1) : label;
        }

        /// <summary>
        /// Index of a lead label in the 12-lead order (LeadLabel), or -1.
        /// </summary>
        public static int LeadIndex(string label)
        {
            for (int i = 0; i < 12; i++)
            {
                if (LeadLabel(i) == label)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Landscape paper in device-independent pixels (pageSize: 0 A4, 1 Letter).
        /// </summary>
        public static Size GetPaperSizeLandscape(int paperSize)
        {
            return paperSize == 1 ? new Size(11 * 96, 8.5 * 96) : new Size(GetPitch(96, 297), GetPitch(96, 210));
        }

        public static string GetHeightString(string prefix, double height, HeightEnum unit)
        {
            if (unit == HeightEnum.Feet)
            {
                var (ft, inch) = cm2ftinch(height);
                return $"{prefix}{ft} ft {inch:0.#} in";
            }
            return $"{prefix}{height:0.#} cm";
        }

        public static string GetWeightString(string prefix, double weight, WeightEnum unit)
        {
            return unit == WeightEnum.Pound ? $"{prefix}{kg2pound(weight):0.#} lbs" : $"{prefix}{weight:0.#} kg";
        }

        /// <summary>
        /// Cut-off of the baseline filter in Hz ("Off" when off).
        /// </summary>
        public static string GetFilterValue(DspBaseFilterEnum filter)
        {
            return LabelAt((int)filter, "Off", "0.05", "0.15", "0.5");
        }

        public static string LabelFrom(SignalGainEnum gain)
        {
            return LabelAt((int)gain, "5 mm/mV", "10 mm/mV", "20 mm/mV", "40 mm/mV", "Auto");
        }

        public static string LabelFrom(PaperSpeedEnum speed)
        {
            return LabelAt((int)speed, "25 mm/s", "50 mm/s");
        }

        public static string PrintQueueStatusString(PrintQueueStatus status)
        {
            return status == PrintQueueStatus.None ? "Ready" : status.ToString();
        }
    }
}
