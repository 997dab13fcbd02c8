// Does the host's part: the host's event library creates the plug-in through COM and calls ProcessFile
// through its interface once for each finished report.
namespace PririVio.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            SQLSuiteEventLib.IReportEventPreprocessor preprocessor = new SFTPPreprocessor();
            preprocessor.ProcessFile(args[0], args[1], args[2]);
        }
    }
}
