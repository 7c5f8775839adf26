/*
 * Deletes the selected items from a file view model's Files list, and lets WPF enable the command
 * only while at least one item is selected.
 */
using LanvoTix.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LanvoTix.Commands
{
    class FileItemDeleteCommand : ICommand
    {
        /// <summary>
        /// The view model whose Files list is both checked and edited.
        /// </summary>
        private FileViewModel m_viewModel;

        public FileItemDeleteCommand(FileViewModel fileViewModel)
        {
            m_viewModel = fileViewModel;
        }


        // WPF asks again whenever input may have changed the selection
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return (m_viewModel.Files.Where(a => a.IsSelected).Count() > 0);
        }

        public void Execute(object parameter)
        {
            // ToList snapshots the selection first, so the loop never enumerates Files while
            // removing from it.
            foreach (FileViewModelItem selectedItem in m_viewModel.Files.Where(a => a.IsSelected).ToList())
            {
                m_viewModel.Files.Remove(selectedItem);
            }
        }
    }
}
