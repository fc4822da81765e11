using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CommonLibs
{
    /// <summary>
    /// Picks the start second of a window RangeValue seconds wide within a record MaximumValue seconds long;
    /// TimeRangeChanged gives the new start.
    /// </summary>
    public class TimeRangeSelector : UserControl
    {
        public delegate void TimeRangeChangedHandler(int position);

        public event TimeRangeChangedHandler TimeRangeChanged;

        public static readonly DependencyProperty RangeValueProperty =
            DependencyProperty.Register("RangeValue", typeof(double), typeof(TimeRangeSelector), new PropertyMetadata(10.0, (d, e) => ((TimeRangeSelector)d).UpdateBar()));

        public static readonly DependencyProperty MaximumValueProperty =
            DependencyProperty.Register("MaximumValue", typeof(int), typeof(TimeRangeSelector), new PropertyMetadata(0, (d, e) => ((TimeRangeSelector)d).UpdateBar()));

        private readonly ScrollBar _bar = new ScrollBar { Orientation = Orientation.Horizontal, SmallChange = 1 };

        public TimeRangeSelector()
        {
            _bar.ValueChanged += (s, e) =>
            {
                int position = (int)Math.Round(e.NewValue);
                if (position != (int)Math.Round(e.OldValue))
                {
                    TimeRangeChanged?.Invoke(position);
                }
            };
            Content = _bar;
            UpdateBar();
        }

        public static double GetRangeValue(TimeRangeSelector selector)
        {
            return (double)selector.GetValue(RangeValueProperty);
        }

        public static int GetMaximumValue(TimeRangeSelector selector)
        {
            return (int)selector.GetValue(MaximumValueProperty);
        }

        /// <summary>
        /// Start of the window in seconds.
        /// </summary>
        public int Position
        {
            get { return (int)Math.Round(_bar.Value); }
            set { _bar.Value = Math.Max(0, Math.Min(value, _bar.Maximum)); }
        }

        private void UpdateBar()
        {
            double range = GetRangeValue(this);
            _bar.ViewportSize = range;
            _bar.LargeChange = Math.Max(1, range);
            _bar.Maximum = Math.Max(0, GetMaximumValue(this) - range);
        }
    }
}
