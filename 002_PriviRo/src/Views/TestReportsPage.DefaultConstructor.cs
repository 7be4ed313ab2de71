/*
 * Parameterless constructor that only builds the XAML layout, without commands, view model or
 * event subscriptions.
 */
using PriviRo.Extensions;
using Xamarin.Forms;


namespace PriviRo.Views
{
	public partial class TestReportsPage : ContentPage
	{
		public TestReportsPage()
		{
			InitializeComponent();
		}
	}
}
