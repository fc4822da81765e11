using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CommonLibs
{
    /// <summary>
    /// A whole number with up and down buttons, kept between Minimum and Maximum.
    /// </summary>
    public class SpinBox : UserControl
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(int), typeof(SpinBox),
                new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null, (d, v) => ((SpinBox)d).Clamp((int)v)));

        public int Minimum { get; set; } = 1;

        public int Maximum { get; set; } = 99;

        public SpinBox()
        {
            var text = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
            text.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(Value)) { Source = this, Mode = System.Windows.Data.BindingMode.TwoWay });
            var up = new RepeatButton { Content = "+", Width = 24 };
            var down = new RepeatButton { Content = "-", Width = 24 };
            up.Click += (s, e) => Value++;
            down.Click += (s, e) => Value--;
            var panel = new DockPanel();
            DockPanel.SetDock(up, Dock.Right);
            DockPanel.SetDock(down, Dock.Right);
            panel.Children.Add(up);
            panel.Children.Add(down);
            panel.Children.Add(text);
            Content = panel;
        }

        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private int Clamp(int value)
        {
            return Math.Min(Maximum, Math.Max(Minimum, value));
        }
    }
}
