namespace TorqueTesting.models
{
    /// <summary>
    /// A torqued job in the reports list, with its report files.
    /// </summary>
    public class TestingAndReportData
    {
        public TestingData TestingData { get; set; }
        public bool DocExists { get; set; }
        public bool PdfExists { get; set; }
        public string DocFilepath { get; set; }
        public string PdfFilepath { get; set; }
    }
}
