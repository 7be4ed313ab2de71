using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo {
	[XamlCompilation(XamlCompilationOptions.Compile)]

	public partial class ShellInstaller : Shell {

		public ShellInstaller() {
			InitializeComponent();
			Routing.RegisterRoute("ReportForm", typeof(ReportForm));
			Routing.RegisterRoute("UpdatePassword", typeof(UpdatePassword));
			Routing.RegisterRoute("MapWindow", typeof(MapPage));
			Routing.RegisterRoute("SearchWindow", typeof(SearchWindow));
			Routing.RegisterRoute("CalendarWindow", typeof(CalendarWindow));
			Routing.RegisterRoute("EntityListWindow", typeof(EntityListWindow));
			Routing.RegisterRoute("SaveFilterWindow", typeof(SaveFilterWindow));
			Routing.RegisterRoute("ReportAssessment", typeof(ReportAssessment));
			Routing.RegisterRoute("SubmitMeasurement", typeof(SubmitMeasurement));
			Routing.RegisterRoute("TechnologyControl", typeof(TechnologyControl));
			Routing.RegisterRoute("SaveFilterWindow", typeof(SaveFilterWindow));
			Routing.RegisterRoute("BuildingFormEditor", typeof(BuildingFormEditor));
		}

	}
}
