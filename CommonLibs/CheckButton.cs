using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CommonLibs
{
    /// <summary>
    /// A check box drawn with the CheckButton and UncheckButton images that its page adds to its resources.
    /// </summary>
    public class CheckButton : ToggleButton
    {
        private readonly Image _image = new Image { Stretch = Stretch.None, Margin = new Thickness(0, 0, 8, 0) };
        private readonly StackPanel _root = new StackPanel { Orientation = Orientation.Horizontal };

        public CheckButton()
        {
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Content)) { Source = this });
            _root.Children.Add(_image);
            _root.Children.Add(text);
            // The template is a bare Decorator named PART_Host. OnApplyTemplate puts the
            // image-and-text panel into it, so the same panel is reused whenever the template is
            // applied.
            Template = new ControlTemplate(typeof(CheckButton)) { VisualTree = new FrameworkElementFactory(typeof(Decorator)) { Name = "PART_Host" } };
            // The image is also set on Loaded, because the page's resources can only be found once
            // the button is in its tree.
            Loaded += (s, e) => ShowStateImage();
            Checked += (s, e) => ShowStateImage();
            Unchecked += (s, e) => ShowStateImage();
            IsEnabledChanged += (s, e) => _root.Opacity = IsEnabled ? 1.0 : 0.5;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_Host") is Decorator host)
            {
                host.Child = _root;
            }
        }

        /// <summary>
        /// Hides the nullable IsChecked, so the indeterminate (null) state reads as false.
        /// </summary>
        public new bool IsChecked
        {
            get { return base.IsChecked == true; }
            set { base.IsChecked = value; }
        }

        private void ShowStateImage()
        {
            _image.Source = TryFindResource(IsChecked ? "CheckButton" : "UncheckButton") as ImageSource;
        }
    }
}
