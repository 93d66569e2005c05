// Stand-in for ABB's RobApi (RobotStudio.Services.RobApi) and the IRC5 controller it talks to: the
// RAPID domain of a controller folder, read from the module files RAPID/<task>/<module>.mod|.sys.
// Symbols are the module-level data declarations (VAR, PERS, CONST) and RECORD types of the modules,
// and the built-in types of a task's #SYS block.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static RobotStudio.Services.RobApi.ControllerFolder;

namespace RobotStudio.Services.RobApi
{
    public class RobRapid
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
        /// <summary>
        /// Only these four atomic types and the records below make up the #SYS block here, whereas
        /// a real controller's system block defines many more built-in types and routines.
        /// </summary>
        private static readonly string[] Atomic = { "num", "dnum", "bool", "string" };

        // Built-in records of the #SYS block, in RAPID.
        private const string BuiltInRecords = @"
RECORD pos num x; num y; num z; ENDRECORD
RECORD orient num q1; num q2; num q3; num q4; ENDRECORD
RECORD pose pos trans; orient rot; ENDRECORD
RECORD confdata num cf1; num cf4; num cf6; num cfx; ENDRECORD
RECORD extjoint num eax_a; num eax_b; num eax_c; num eax_d; num eax_e; num eax_f; ENDRECORD
RECORD robjoint num rax_1; num rax_2; num rax_3; num rax_4; num rax_5; num rax_6; ENDRECORD
RECORD robtarget pos trans; orient rot; confdata robconf; extjoint extax; ENDRECORD
RECORD jointtarget robjoint robax; extjoint extax; ENDRECORD
RECORD loaddata num mass; pos cog; orient aom; num ix; num iy; num iz; ENDRECORD
RECORD tooldata bool robhold; pose tframe; loaddata tload; ENDRECORD
RECORD wobjdata bool robhold; bool ufprog; string ufmec; pose uframe; pose oframe; ENDRECORD
RECORD speeddata num v_tcp; num v_ori; num v_leax; num v_reax; ENDRECORD
RECORD zonedata bool finep; num pzone_tcp; num pzone_ori; num pzone_eax; num zone_ori; num zone_leax; num zone_reax; ENDRECORD";

        private const string Str = "\"(?:[^\"]|\"\")*\"";

        private readonly ControllerFolder _ctrl;

        internal RobRapid(ControllerFolder ctrl) { _ctrl = ctrl; }

        public Task<string> GetModuleText(string moduleUrl) => Do(() => File.ReadAllText(ModuleFile(moduleUrl), Latin1));

        /// <summary>The first line and column (from 1) at or after start holding the text, ignoring case.</summary>
        public Task<RobPos> SearchText(string moduleUrl, RobPos start, string text)
        {
            return Do(() =>
            {
                var lines = File.ReadAllText(ModuleFile(moduleUrl), Latin1).Split('\n');
                for (int l = start.Line - 1; l < lines.Length; l++)
                {
                    int column = lines[l].IndexOf(text, l == start.Line - 1 ? start.Column - 1 : 0, StringComparison.OrdinalIgnoreCase);
                    if (column >= 0)
                    {
                        return new RobPos(l + 1, column + 1);
                    }
                }
                throw new RobApiException(RobHResult.E_ROB_TEXT_NOT_FOUND, "Text not found in module");
            });
        }

        public Task<RobModuleAttributes> GetModuleAttributes(string task, string module)
        {
            return Do(() => ModuleFile($"RAPID/{task}/{module}").EndsWith(".sys", StringComparison.OrdinalIgnoreCase) ? RobModuleAttributes.SysModule : RobModuleAttributes.None);
        }

        /// <summary>The value of RAPID/&lt;task&gt;[/&lt;module&gt;]/&lt;name&gt;: its initial value, or the type's default.</summary>
        public Task<string> ReadRapidData(string url)
        {
            return Do(() =>
            {
                var parts = url.Trim('/').Split('/');
                var symbols = Symbols(parts[1]);
                var declaration = symbols.Select(s => s.Value).OfType<RobSymbolDataDeclaration>().FirstOrDefault(d =>
                    d.Url.Trim('/').Equals(url.Trim('/'), StringComparison.OrdinalIgnoreCase)
                    || parts.Length == 3 && d.Name.Equals(parts[2], StringComparison.OrdinalIgnoreCase))
                    ?? throw new RobApiException(RobHResult.E_ROB_NOT_FOUND, url);
                if (declaration.Value != null)
                {
                    return declaration.Value;
                }
                var value = DefaultValue(symbols, declaration.TypeUrl);
                foreach (var n in (declaration.Dimensions ?? new int[0]).Reverse())
                {
                    value = "[" + string.Join(",", Enumerable.Repeat(value, n)) + "]";
                }
                return value;
            });
        }

        public Task<RobSymbol[]> SearchSymbols(RobSymbolSearchProperties props)
        {
            return Do(() =>
            {
                var block = props.BlockUrl.Trim('/');
                return Symbols(block.Split('/')[1])
                    .Where(s => s.Key.Trim('/').Equals(block, StringComparison.OrdinalIgnoreCase)
                        || props.Recursive && s.Key.Trim('/').StartsWith(block + "/", StringComparison.OrdinalIgnoreCase) && s.Key.Contains("#SYS") == block.Contains("#SYS"))
                    .Select(s => s.Value)
                    .Where(s => (props.SymbolTypes & Kind(s)) != 0)
                    .Where(s => string.IsNullOrEmpty(props.RegEx) || Regex.IsMatch(s.Name, props.RegEx, RegexOptions.IgnoreCase))
                    .Where(s => props.DataType == null || s is RobSymbolDataDeclaration d
                        && (d.DataType.Equals(props.DataType, StringComparison.OrdinalIgnoreCase) || d.TypeUrl.Trim('/').Equals(props.DataType.Trim('/'), StringComparison.OrdinalIgnoreCase)))
                    .ToArray();
            });
        }

        public Task<RobSymbol> GetSymbol(string url)
        {
            return Do(() => Symbols(url.Trim('/').Split('/')[1]).Select(s => s.Value)
                .FirstOrDefault(s => s.Url.Trim('/').Equals(url.Trim('/'), StringComparison.OrdinalIgnoreCase))
                ?? throw new RobApiException(RobHResult.E_ROB_NOT_FOUND, url));
        }

        public Task<RobControllerExecutionState> GetControllerExecutionState()
        {
            return Do(() => (RobControllerExecutionState)Enum.Parse(typeof(RobControllerExecutionState), _ctrl.Attribute("ExecutionState") ?? "Stopped"));
        }

        private string ModuleFile(string moduleUrl)
        {
            var parts = moduleUrl.Trim('/').Split('/');
            return (parts.Length == 3 ? _ctrl.ModuleFiles(parts[1]) : new string[0])
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(parts.Last(), StringComparison.OrdinalIgnoreCase))
                ?? throw new RobApiException(RobHResult.E_ROB_NOT_FOUND, moduleUrl);
        }

        private static RobSymbolType Kind(RobSymbol s)
        {
            return s is RobSymbolDataType ? RobSymbolType.DataType
                : s is RobSymbolDataDeclaration ? RobSymbolType.DataDeclaration
                : s is RobSymbolRecordComponent ? RobSymbolType.RecordComponent
                : RobSymbolType.None;
        }

        private static string DefaultValue(List<KeyValuePair<string, RobSymbol>> symbols, string typeUrl)
        {
            var type = symbols.Select(s => s.Value).FirstOrDefault(s => s.Url == typeUrl) ?? throw new RobApiException(RobHResult.E_ROB_NOT_FOUND, typeUrl);
            if (type is RobSymbolRecord)
            {
                return "[" + string.Join(",", symbols.Where(s => s.Key == typeUrl).Select(s => DefaultValue(symbols, ((RobSymbolRecordComponent)s.Value).TypeUrl))) + "]";
            }
            return type.Name == "bool" ? "FALSE" : type.Name == "string" ? "\"\"" : "0";
        }

        /// <summary>The symbols of a task, each with the URL of the block holding it.</summary>
        private List<KeyValuePair<string, RobSymbol>> Symbols(string task)
        {
            var taskUrl = "RAPID/" + task;
            var blocks = new List<Tuple<string, string, string>> { Tuple.Create(taskUrl + "/#SYS", taskUrl + "/#SYS/", BuiltInRecords) };
            foreach (var file in _ctrl.ModuleFiles(task))
            {
                var module = taskUrl + "/" + Path.GetFileNameWithoutExtension(file);
                blocks.Add(Tuple.Create(module, "/" + module + "/", Regex.Replace(File.ReadAllText(file, Latin1), "(" + Str + ")|![^\n]*", "$1")));
            }

            var types = Atomic.ToDictionary(a => a, a => taskUrl + "/#SYS/" + a, StringComparer.OrdinalIgnoreCase);
            var records = blocks.Select(b => Regex.Matches(b.Item3, @"\bRECORD\s+(\w+)(.*?)\bENDRECORD\b", RegexOptions.Singleline | RegexOptions.IgnoreCase).Cast<Match>().ToList()).ToList();
            for (int i = 0; i < blocks.Count; i++)
            {
                records[i].ForEach(r => types[r.Groups[1].Value] = blocks[i].Item2 + r.Groups[1].Value);
            }
            Func<string, string> typeUrl = t => types.TryGetValue(t, out var u) ? u : taskUrl + "/#SYS/" + t;

            var symbols = Atomic.Select(a => new KeyValuePair<string, RobSymbol>(taskUrl + "/#SYS", new RobSymbolAtomic { Name = a, Url = types[a] })).ToList();
            for (int i = 0; i < blocks.Count; i++)
            {
                var block = blocks[i];
                foreach (var record in records[i])
                {
                    var url = block.Item2 + record.Groups[1].Value;
                    symbols.Add(new KeyValuePair<string, RobSymbol>(block.Item1, new RobSymbolRecord { Name = record.Groups[1].Value, Url = url }));
                    var components = Regex.Matches(record.Groups[2].Value, @"(\w+)\s+(\w+)\s*;").Cast<Match>().ToList();
                    for (int c = 0; c < components.Count; c++)
                    {
                        var name = components[c].Groups[2].Value;
                        symbols.Add(new KeyValuePair<string, RobSymbol>(url, new RobSymbolRecordComponent
                        {
                            Name = name, Url = url + "/" + name, ComponentNum = c + 1, TypeUrl = typeUrl(components[c].Groups[1].Value),
                        }));
                    }
                }
                // Module-level declarations: routines and records left out.
                var text = Regex.Replace(block.Item3, @"\b(RECORD|PROC|FUNC|TRAP)\b.*?\bEND(RECORD|PROC|FUNC|TRAP)\b", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                var pattern = @"\b(?:VAR|PERS|CONST)\s+(\w+)\s+(\w+)\s*(?:\{([^}]*)\})?\s*(?::=((?:" + Str + "|[^;\"])*))?;";
                foreach (Match d in Regex.Matches(text, pattern, RegexOptions.IgnoreCase))
                {
                    symbols.Add(new KeyValuePair<string, RobSymbol>(block.Item1, new RobSymbolDataDeclaration
                    {
                        Name = d.Groups[2].Value,
                        Url = block.Item2 + d.Groups[2].Value,
                        DataType = d.Groups[1].Value,
                        TypeUrl = typeUrl(d.Groups[1].Value),
                        Dimensions = d.Groups[3].Success ? d.Groups[3].Value.Split(',').Select(n => int.TryParse(n.Trim(), out var k) ? k : 0).ToArray() : null,
                        Value = d.Groups[4].Success ? Regex.Replace(d.Groups[4].Value, "(" + Str + @")|\s+", "$1") : null,
                    }));
                }
            }
            return symbols;
        }
    }
}
