// The project's TestReportFileVM (PriviRo.ViewModels): a file attached to a new test report, written from NewTestReportPage.
using System.IO;

namespace PriviRo.ViewModels
{
    public class TestReportFileVM
    {
        public Stream FileStream { get; set; }
        public string FileName { get; set; }
    }
}
