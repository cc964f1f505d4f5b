/*
 * Modal format picker. Ok_Click stores "Word", "PDF" or the fallback "Excel" in SelectedFormat and
 * sets DialogResult to true, which closes the dialog. Cancel sets false and leaves SelectedFormat
 * null.
 */
using System.Windows;

namespace Authh
{
    public partial class ReportFormatDialog : Window
    {
        /// <summary>
        /// "Excel", "Word" или "PDF"; MainWindow.GenerateReport приводит значение к нижнему регистру.
        /// </summary>
        public string SelectedFormat { get; private set; }

        public ReportFormatDialog()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (rbWord.IsChecked == true)
                SelectedFormat = "Word";
            else if (rbPdf.IsChecked == true)
                SelectedFormat = "PDF";
            else
                SelectedFormat = "Excel";

            this.DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
