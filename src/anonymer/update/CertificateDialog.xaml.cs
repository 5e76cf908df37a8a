using System.Windows;

namespace anonymer.update
{
    /// <summary>
    /// Fragt, ob das HTTPS-Zertifikat des lokalen Backends installiert werden soll.
    /// ShowDialog(): true = "Ja", false = "Nein" oder Fenster geschlossen.
    /// </summary>
    public partial class CertificateDialog : Window
    {
        /// <summary>True, wenn "Nicht mehr anzeigen" angehakt wurde.</summary>
        public bool DoNotShowAgain => DoNotShowAgainCheckBox.IsChecked == true;

        public CertificateDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only "Yes" sets DialogResult, so any other way of closing the window makes ShowDialog
        /// return false.
        /// </summary>
        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
