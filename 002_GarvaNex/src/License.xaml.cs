namespace GarvaNex
{
	/// <summary>
	/// Logica di interazione per License.xaml
	/// </summary>
	public partial class License
    {
		/// <summary>
		/// Code-behind for License.xaml; the window has only a title.
		/// </summary>
		public License()
		{
			this.InitializeComponent();
		}
	}
}
