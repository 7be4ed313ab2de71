// The project's TestReportFileVM (PriviRo.ViewModels): a file NewTestReportPage attaches to a new test report.
using System.IO;

namespace PriviRo.ViewModels
{
    /// <summary>
    /// Pairs the content stream of an attached file with the name it is sent under.
    /// </summary>
    public class TestReportFileVM
    {
        public Stream FileStream { get; set; }
        public string FileName { get; set; }
    }
}
