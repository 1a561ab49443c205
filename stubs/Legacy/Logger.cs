/* Stand-in for Enterprise Library Logging (Microsoft.Practices.EnterpriseLibrary.Logging), which is
   not served: Logger.Write hands the entry to System.Diagnostics.Trace, so configured listeners get it. */
namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        public static void Write(object message)
        {
            System.Diagnostics.Trace.WriteLine(message);
            System.Diagnostics.Trace.Flush();
        }
    }
}
