// Stand-in for the host's event-library interface assembly (SQLSuiteEventLib), which can't be had here.
// It declares only the member that PririVio.SFTPPreprocessor implements.
namespace SQLSuiteEventLib
{
    public interface IReportEventPreprocessor
    {
        void ProcessFile(string inputFileName, string outputFileName, string reportGuid);
    }
}
