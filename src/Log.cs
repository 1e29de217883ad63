/*
 * Routes ILogger writes to the Enterprise Library logger, sending an empty string when the item is
 * null.
 */
using System.Diagnostics.CodeAnalysis;

namespace ZoomIntegration_Part
{
    [ExcludeFromCodeCoverage]
	public class Log : ILogger
	{
		#region Logger Members

		public void Write(string logItem)
		{
			string item = logItem ?? "";
            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(item);
		}

		#endregion
	}

}
