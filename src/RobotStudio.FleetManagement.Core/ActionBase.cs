/*
 * Base for the actions a job runs. Subclasses implement Run for each execution stage, and the
 * caller sets the action, job, device and time properties. A report can be attached with
 * SetReport, after which custom data goes to tabs whose names carry the given prefix.
 */
using System;
using System.Threading;
using Autofac;
using RobotStudio.FleetManagement.Core.Communication;

namespace RobotStudio.FleetManagement.Core
{
	public abstract class ActionBase
	{
		private ReportDocument _report;
		private string _reportTabPrefix;

		public ActionInfo ActionInfo { get; set; }
		public JobParameters JobParameters { get; set; }
		public DeviceInfo DeviceInfo { get; set; }
		public DateTime DateTime {get; set;}

		public abstract JobResult Run(JobExecutionStage stage, IContainer container, CancellationToken cancellationToken);

		public void SetReport(ReportDocument doc, string prefix)
		{
			_report = doc;
			_reportTabPrefix = prefix;
		}

		public void AddCustomReportData(string tab, string caption, string data, int row = -1, int col = -1)
		{
			// Does nothing until SetReport has supplied a document.
			_report?.AddCustomData(DeviceInfo, _reportTabPrefix + tab, caption, data, row, col);
		}

		protected bool IsEmptyFileName(string s)
		{
			return string.IsNullOrEmpty(s) || s.StartsWith(".");
		}
	}
}
