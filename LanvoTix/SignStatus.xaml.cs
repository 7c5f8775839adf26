using LanvoTix.ViewModels;
using MahApps.Metro.Controls;

namespace LanvoTix
{
    /// <summary>
    /// Lists the files with their results (IsSignSuccess and ErrText).
    /// </summary>
    public partial class SignStatus : MetroWindow
    {
        public SignStatus()
        {
            InitializeComponent();
        }

        internal void SetModel(FileViewModel model)
        {
            DataContext = model;
        }
    }
}
