using System.Windows;

namespace MSDN_to_USB
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
          InitializeComponent();
        }
    }
}
