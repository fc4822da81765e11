using System.Windows;
using System.Windows.Controls;

namespace ZALRINIX.Desktop
{
    /// <summary>
    /// 404.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class _404 : Page
    {
        /// <summary>
        /// Static page that only loads its markup, with no logic of its own.
        /// </summary>
        public _404()
        {
            InitializeComponent();
        }
    }
}
