/*
 * Searches RAPID data declarations on a controller and reports every value found, one report tab
 * per data type. Execute runs up to NumSearches filter sets ("1.TaskName", "2.TaskName", ...).
 * Search expands task, module, type and name wildcards through RapidHelper and SearchSymbols, then
 * reads each declaration's value. SplitArrayElems, GetValueElements and SplitAggregate break the
 * value text into array elements and record components, one report column per component. Type
 * symbols are cached in _typeMap for the life of the action instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RobotStudio.Services.RobApi;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.UI.Controller;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    /// <summary>
    /// Search RAPID data in specified controller system.
    /// </summary>
    [ActionId("IRC5.SearchRapidData")]
    class SearchRapidDataAction : Irc5ActionBase
    {
        protected override JobResult OnVerify(IIrc5Connection connection, System.Threading.CancellationToken cancellationToken)
        {
            return JobResult.Success;
        }

        protected override JobResult OnExecute(IIrc5Connection connection, System.Threading.CancellationToken cancellationToken)
        {
            var d = ActionInfo.ActionParameters;
            // int.Parse throws if NumSearches is missing or not a number. Filter sets are numbered
            // from 1, so NumSearches=2 reads the "1." and "2." keys.
            int numSearches = int.Parse(d["NumSearches"]);
            int result = 0;
            for (int i = 0; i < numSearches; i++ )
            {
                var prefix = (i + 1).ToString() + ".";
                var taskNameFilter  = d[prefix + "TaskName"];
                var moduleNameFilter = d[prefix + "ModuleName"];
                var dataTypeFilter = d[prefix + "DataType"];
                var symbolNameFilter = d[prefix + "SymbolName"];

              result += Search(connection, taskNameFilter, moduleNameFilter, dataTypeFilter, symbolNameFilter);
              // Cancellation is checked only after a whole filter set completes. The declarations
              // counted so far are dropped from the Canceled result.
              if(cancellationToken.IsCancellationRequested){ return new JobResult(SuccessLevel.Canceled);}
            }
            return new JobResult(SuccessLevel.Success, result.ToString());
        }

        /// <summary>
        /// Returns the number of declarations found, not the number of array elements or report
        /// rows.
        /// </summary>
        int Search(IIrc5Connection connection, string taskNameFilter, string moduleNameFilter, string dataTypeFilter, string symbolNameFilter)
        {
            int result = 0;
            // The record component path is declared outside the task loop. Once the first task
            // splits the type filter, later tasks keep the same component path, while the type
            // filter itself no longer contains a dot.
            string[] selectRecordComponent = null;
            foreach (var taskUrl in RapidHelper.GetTasks(connection, taskNameFilter))
            {
                List<string> dataTypes = new List<string>();
                

                // A null entry means "any type": the declaration search below then gets DataType =
                // null.
                if (string.IsNullOrEmpty(dataTypeFilter) || dataTypeFilter == "*")
                {
                    dataTypes.Add(null);
                }
                else
                {
                    //For instance WobjList{6}.Values.Kp
                    //The first part is the datatype (above), the second part is a record component (Values)
                    //and the third part (Kp) is a record component that is only displayed.
                    var i = dataTypeFilter.IndexOf('.');
                    // Only the first dot splits. For example, "mytype.Values.Kp" searches type
                    // "mytype" and keeps ["Values", "Kp"] as the component path passed to
                    // GetValueElements.
                    if (i > 0)
                    {
                        selectRecordComponent = dataTypeFilter.Substring(i + 1).Split('.');
                        dataTypeFilter = dataTypeFilter.Substring(0, i);
                    }

                    var searchTypeProperties = new RobSymbolSearchProperties
                    {
                        SymbolTypes = RobSymbolType.DataType,
                        BlockUrl = taskUrl,
                        RegEx = RapidHelper.WildcardToRegex(dataTypeFilter, true),
                        Recursive = true
                    };

                    // User types are searched in the task. The same properties are then reused
                    // with "/#SYS" appended to search system types.
                    var userTypes = connection.SearchSymbols(searchTypeProperties);
                    
                    //Search for system types
                    searchTypeProperties.BlockUrl += "/#SYS";
                    var systemTypes = connection.SearchSymbols(searchTypeProperties);

                    // Types declared under this task keep their full URL, other types are reduced
                    // to their name, and duplicates are removed.
                    dataTypes.AddRange(userTypes.Concat(systemTypes).Select(s => s.Url.StartsWith("/"+taskUrl) ? s.Url : s.Name).Distinct());
                    Logger.Info("Datatypes=" + string.Join(";", dataTypes));
                }

                var moduleList = RapidHelper.GetModules(connection, taskUrl, moduleNameFilter);
                Logger.Info("ModuleList=" + string.Join(";", moduleList));

                

                foreach (var dataType in dataTypes)
                {

                    // Row counter for the report. It starts at 0 for each data type entry and
                    // keeps counting across all modules, so rows from different modules do not
                    // overwrite each other.
                    var numLocalDeclarations = 0;
  
                    foreach (var module in moduleList)
                    {

                        var searchProperties = new RobSymbolSearchProperties
                           {
                               SymbolTypes = RobSymbolType.DataDeclaration,
                               BlockUrl = module, 
                               DataType = dataType
                           };

                       // An empty or "*" name filter sets no RegEx, so every declaration of the
                       // type in the module is returned.
                       if (!string.IsNullOrEmpty(symbolNameFilter) && symbolNameFilter != "*")
                       {
                           searchProperties.RegEx = RapidHelper.WildcardToRegex(symbolNameFilter, true);
                       }
                        searchProperties.Recursive = true;
                        
                        //Search for symbols in given module
                        var symbols = connection.SearchSymbols(searchProperties).OrderBy(s=>s.Name, ABB.Robotics.RobotStudio.UI.UIServices.NaturalOrderSorter).ToArray();

                        // Segments 1 and 2 of the module URL fill the Task and Module columns.
                        var moduleParts = module.Split('/');

                        // Declarations are walked in natural name order. Each one produces one row
                        // per array element, or one row when it is not an array.
                        for (int d = 0; d < symbols.Length; d++ )
                        {
                            //Get value of declaration
                            var dataDeclaration = (RobSymbolDataDeclaration)symbols[d];
                        var value = connection.ReadData(dataDeclaration.Url);
                        //Split array elements
                        foreach (var arrayElem in SplitArrayElems(value, dataDeclaration.Dimensions).ToList())
                        {
                            var recordComponentItems = GetValueElements(connection, arrayElem.Item2, dataDeclaration.TypeUrl, selectRecordComponent).ToArray();
                            var name = dataDeclaration.Name;
                            // Array elements get their index key appended, for example "pos{2,1}";
                            // scalars keep the bare name.
                            if (arrayElem.Item1 != null)
                            {
                                name += "{" + arrayElem.Item1 + "}";
                            }
                            Logger.Info(string.Format("Found data: {0}  {1}  {2}  {3}  {4}  {5}", DeviceInfo.NetworkAddress, moduleParts[1], moduleParts[2], name, arrayElem.Item2, numLocalDeclarations));
                            AddCustomReportData(dataDeclaration.DataType, "Task", moduleParts[1], numLocalDeclarations, 0);
                            AddCustomReportData(dataDeclaration.DataType, "Module", moduleParts[2], numLocalDeclarations, 1);
                            AddCustomReportData(dataDeclaration.DataType, "Name", name, numLocalDeclarations, 2);
                            // Columns 0 to 2 are fixed (Task, Module, Name). Component columns
                            // start at 3 in the order GetValueElements yields them.
                            for (int ci = 0; ci < recordComponentItems.Length; ci++)
                            {
                                var item = recordComponentItems[ci];
                                var e = item.Item1;
                                // An atomic value comes back with an empty component name and is
                                // shown under the heading "Value".
                                if (e == "")
                                {
                                    e = "Value";
                                }
                                AddCustomReportData(dataDeclaration.DataType, e, item.Item2, numLocalDeclarations, ci + 3);
                            }
                            numLocalDeclarations++;
                        }
                        }
                        result += symbols.Length;
                        Logger.Info(DeviceInfo.SystemName + "/" + module + ": " + string.Join(";", symbols.Select(s=>s.Name)));
                    }
                }       
            }
            return result;
        }

        /// <summary>
        /// Splits the value text of an array with one aggregate level per dimension, yielding a
        /// 1-based index key and the element text. Inner indices come first in the key. For
        /// example, "[[a,b],[c,d]]" with two dimensions yields ("1,1",a), ("2,1",b), ("1,2",c),
        /// ("2,2",d).
        /// </summary>
        private IEnumerable<Tuple<string, string>> SplitArrayElems(string value, int[] dimensions)
        {
            // With no dimensions left, the whole text is one element with a null key, which
            // callers use to leave the name unchanged.
            if (dimensions == null || dimensions.Length == 0)
            {
                yield return Tuple.Create((string)null, value);
            }
            else
            {
                var parts = SplitAggregate(value).ToArray();
                // The dimension sizes only control how deep the recursion goes; the element count
                // comes from the text.
                dimensions = dimensions.Skip(1).ToArray();

                for (int i = 0; i < parts.Length; i++)
                {
                    IEnumerable<Tuple<string, string>> components = SplitArrayElems(parts[i], dimensions);

                    foreach (var component in components)
                    {
                        var s = (i + 1).ToString();
                        var key = component.Item1 == null ? s : component.Item1 + "," + s;
                        yield return Tuple.Create(key, component.Item2);
                    }
                }
            }
        }

        /// <summary>
        /// A type symbol and, for records only, its components sorted by ComponentNum, so index i
        /// matches the i-th part of a record aggregate.
        /// </summary>
        struct DataType
        {
            public RobSymbolDataType Type;
            public List<RobSymbolRecordComponent> RecordComponents;
        }
        /// <summary>
        /// Cache keyed by type URL. It lives as long as the action instance and is never cleared,
        /// so each type is fetched from the controller once.
        /// </summary>
        Dictionary<string, DataType> _typeMap = new Dictionary<string, DataType>();

        DataType GetDataType(IIrc5Connection connection, string typeUrl)
        {
            DataType dt;
            if (!_typeMap.TryGetValue(typeUrl, out dt))
            {
                dt = new DataType();
                dt.Type = connection.GetSymbol(typeUrl) as RobSymbolDataType;
                // Component lists are searched only for records. For atomic and alias types
                // RecordComponents stays null.
                if (dt.Type is RobSymbolRecord)
                {
                    var qp = new RobSymbolSearchProperties();
                    qp.BlockUrl = dt.Type.Url;
                    qp.SymbolTypes = RobSymbolType.RecordComponent;
                    dt.RecordComponents = connection.SearchSymbols(qp).Cast<RobSymbolRecordComponent>().OrderBy(r => r.ComponentNum).ToList();
                }
                _typeMap[typeUrl] = dt;
            }
            return dt;
        }

        /// <summary>
        /// Turns one value text into (component path, value) pairs. Atomic and alias values yield
        /// ("", text). Records recurse into each component and join names with dots, as in
        /// "Values.Kp". When a component path is given, each level keeps only the matching
        /// component, compared case-insensitively. The rest of the path goes one level down.
        /// </summary>
        private IEnumerable<Tuple<string, string>> GetValueElements(IIrc5Connection connection, string text, string typeUrl, string[] selectRecordComponent)
        {
            DataType dt = GetDataType(connection, typeUrl);
            if (dt.Type is RobSymbolAtomic || dt.Type is RobSymbolAlias)
            {
                yield return Tuple.Create("", text);
            }
            else if (dt.Type is RobSymbolRecord)
            {
                var parts = SplitAggregate(text).ToArray();
                // A path of length one selects a component and then shows everything below it. For
                // example, ["Values"] yields "Values.Kp", "Values.Ki" and so on for every part of
                // Values.
                var childSelRecComp = selectRecordComponent != null && selectRecordComponent.Length > 1 ? selectRecordComponent.Skip(1).ToArray() : null;

                for (int i = 0; i < parts.Length; i++)
                {
                    //Go into child components if to be shown
                    if (selectRecordComponent == null || selectRecordComponent.Length == 0 ||
                        string.Equals(dt.RecordComponents[i].Name, selectRecordComponent[0], StringComparison.OrdinalIgnoreCase))
                    {
                        var components = GetValueElements(connection, parts[i], dt.RecordComponents[i].TypeUrl, childSelRecComp);
                        foreach (var component in components)
                        {
                            var s = dt.RecordComponents[i].Name;
                            if (component.Item1 != "")
                            {
                                s += "." + component.Item1;
                            }
                            yield return Tuple.Create(s, component.Item2);
                        }
                    }
                }
            }
            else
            {
                // Reached for any type that is not atomic, alias or record. This includes a null
                // Type when GetSymbol did not return a RobSymbolDataType.
                throw new Exception("Unknown RobSymbolDataType");
            }
        }

        /// <summary>
        /// Split an aggregate of the form [...,...] into its components.
        /// </summary>
        private IEnumerable<string> SplitAggregate(string text)
        {
            // Input must start with '[' and end with ']', otherwise an error is logged and
            // ArgumentException is thrown.
            if (!text.StartsWith("[") || !text.EndsWith("]"))
            {
                Logger.Error("SplitAggregate: Invalid input " + text);
                throw new System.ArgumentException();
            }

            // Parts are cut only at commas at depth 1 and at the bracket that closes depth 0.
            // Nested aggregates stay whole and quoted strings are skipped. For example,
            // "[1,[2,3],\"a,b\"]" yields "1", "[2,3]" and "\"a,b\"".
            int start = 1;
            for(int i = 0, d = 0; i < text.Length; i++)
            {
                var c = text[i];
                if(c == ',')
                {
                    if(d == 1)
                    {
                        yield return text.Substring(start, i - start).Trim();
                        start = i + 1;
                    }
                }
                else if (c == '[')
                {
                    d++;
                }
                else if (c == ']')
                {
                    d--;
                    if (d == 0)
                    {
                        yield return text.Substring(start, i - start).Trim();
                    }
                }
                else if(c == '\"')
                {
                    // Inside a string a doubled quote is an escaped quote and is skipped in pairs.
                    // The loop stops on a single quote, so commas and brackets inside strings
                    // never split.
                    i++;
                    while(i < text.Length)
                    {
                        if(text[i] == '\"')
                        {
                            if(text[i + 1] != '\"') { break; }
                            i += 2;
                        }
                        else
                        {
                            i++;
                        }
                    }
                }
            }
        }
    }
}
