using LanvoTix.ViewModels;
using MahApps.Metro.Controls;

namespace LanvoTix
{
    /// <summary>
    /// Lists the files with their results (IsVerifySuccess and ErrText).
    /// </summary>
    public partial class VerifyStatus : MetroWindow
    {
        public VerifyStatus()
        {
            InitializeComponent();
        }

        internal void SetModel(FileViewModel model)
        {
            DataContext = model;
        }
    }
}
