// Stand-in for the logging application block (Microsoft.Practices.EnterpriseLibrary.Logging):
// each entry is written as one line to standard error.
namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        public static void Write(string message) => System.Console.Error.WriteLine(message);
    }
}
