/*
 * Turns the controller's system info XML into report rows. There is one row per used medium with
 * its version, plus sorted, de-duplicated option lists for the control module, drive module and
 * additional options, each marked with a check mark. Verify always succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.RobApi;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    [ActionId("IRC5.SystemInformation")]
    public class SystemInformationAction : Irc5ActionBase
    {
        protected override JobResult OnVerify(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            return JobResult.Success;
        }

        protected override JobResult OnExecute(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            var doc = XDocument.Parse(connection.GetSystemInfoXML());
            var installedMark = "✔";

            // Requires a UsedMedia element whose Media children have name and version attributes;
            // if one is missing, a NullReferenceException follows, which the base class reports as
            // a Failure.
            foreach (var medium in doc.Root.Element("UsedMedia").Elements("Media"))
            {
                AddCustomReportData("Media", medium.Attribute("name").Value, medium.Attribute("version").Value, -1, -1);
            }

            
           
            foreach (var option in GetOptions(doc.Root.Elements("ControlModule")))
            {
                AddCustomReportData("ControllerOptions", option, installedMark, -1,  -1);    
            }
          
      
            foreach (var option in GetOptions(doc.Root.Elements("DriveModule")))
            {
                AddCustomReportData("DriveModuleOptions", option, installedMark, -1, -1);
            }
            
            foreach (var option in GetOptions(doc.Root.Elements("AdditionalOption")))
            {
                AddCustomReportData("AdditionalOptions", option, installedMark, -1, -1);
            }

            return JobResult.Success;
        }

        /// <summary>
        /// Options from all given elements are merged, duplicates removed and the rest sorted with
        /// the default string comparison.
        /// </summary>
        private IEnumerable<string> GetOptions(IEnumerable<XElement> elems) => elems.SelectMany(e => GetOptions(e)).Distinct().OrderBy(s => s); 

        private static IEnumerable<string> GetOptions(XElement elem)
        {
            // Option and SubOption elements at any depth each contribute their descr attribute.
            var options = elem.Descendants().Where(e => e.Name == "Option" || e.Name == "SubOption").Select(e => e.Attribute("descr").Value);
            if (options.Any())
            {
                return options;
            }
           
            // Fallback: an AdditionalOption without Option or SubOption descendants is listed by
            // its Name child, and any other element yields nothing.
            if (elem.Name == "AdditionalOption")
            {
                var name = elem.Element("Name");
                if (name != null)
                {
                    return new [] {name.Value};   
                }
            }

            return Enumerable.Empty<string>();
        }
    }
}
