using System.Windows;

namespace ALBELOR
{
	/// <summary>
	/// Asks for a separator's new name: OK returns true, Cancel false.
	/// </summary>
	public partial class RenameWindow : Window
	{
		public string NewName
		{
			get => NameTextBox.Text;
			set => NameTextBox.Text = value;
		}

		public RenameWindow()
		{
			InitializeComponent();
		}

		private void OnOkClick(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
