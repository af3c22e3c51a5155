/*
 * Code-behind for a dialog: one button closes it, the other sets DialogResult true, which also
 * closes a modal window.
 */
namespace GarvaNex
{
	/// <summary>
	/// Logica di interazione per margini.xaml
	/// </summary>
	public partial class Margini 
    {
		public Margini()
		{
			this.InitializeComponent();
		}

		private void button_Copy_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Close();
		}

		private void button_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			this.DialogResult = true;
		}
	}
}
