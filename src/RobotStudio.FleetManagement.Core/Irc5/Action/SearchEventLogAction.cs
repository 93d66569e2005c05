/*
 * Reads controller event-log messages filtered by domain, age, level and sequence-number range.
 * Each message is written as one row of six columns on an "Events" report tab. The job result text
 * is the number of messages found.
 */
using System;
using RobotStudio.Services.RobApi;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.EventLog;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    /// <summary>
    /// Search the event log in specified controller system.
    /// </summary>
    [ActionId("IRC5.SearchEventLog")]
    class SearchEventLogAction : Irc5ActionBase
    {
        protected override JobResult OnVerify(IIrc5Connection connection, System.Threading.CancellationToken cancellationToken)
        {
            return JobResult.Success;
        }

        protected override JobResult OnExecute(IIrc5Connection connection, System.Threading.CancellationToken cancellationToken)
        {
            var d = ActionInfo.ActionParameters;
            var domain = d["Domain"];
            // Enum.Parse accepts either a member name of RobEventLogDomain or its numeric text,
            // and throws for anything else. The integer value is what the connection receives.
            var domainNum = (int)Enum.Parse(typeof(RobEventLogDomain), domain);
            
            var days = 0;
            int.TryParse(d["Days"], out days);
            // A positive Days value gives today's midnight minus that many days, so Days=7
            // includes the seven previous calendar days plus today. Zero, negative or unparsable
            // values pass DateTime.MinValue.
            DateTime firstDate = days <= 0 ? DateTime.MinValue : DateTime.Now.Date.AddDays(-days);

            // Level uses int.Parse and throws on a missing or non-numeric value. The sequence
            // bounds use TryParse and fall back to 0.
            var level = int.Parse(d["Level"]);
            int minSeqNo = 0, maxSeqNo = 0;
            int.TryParse(d["MinNumber"], out minSeqNo);
            int.TryParse(d["MaxNumber"], out maxSeqNo);

            // A maximum of 0, whether given or unparsable, is widened to Int32.MaxValue, so there
            // is no upper bound.
            if (maxSeqNo == 0)
            {
                maxSeqNo = Int32.MaxValue;
            }

            var messages = connection.GetEventLogMessages(domainNum, firstDate, level, minSeqNo, maxSeqNo);

            // The message index is the report row. The columns are Time 0, SeqNo 1, Type 2,
            // Category 3, Code 4, Title 5.
            for (int i = 0; i < messages.Length; i++)
            {
                var e  = messages[i];
                AddCustomReportData("Events", "Time", e.TimeStamp.ToString(), i, 0);
                AddCustomReportData("Events", "SeqNo", e.Msg.SeqNo.ToString(), i, 1);
                AddCustomReportData("Events", "Type", e.Type, i, 2);
                AddCustomReportData("Events", "Category", e.Category, i, 3);
                AddCustomReportData("Events", "Code", e.Code.ToString(), i, 4);
                AddCustomReportData("Events", "Title", e.Title, i, 5);
            }

            return new JobResult(SuccessLevel.Success, messages.Length.ToString());
        }

        
    }
}
