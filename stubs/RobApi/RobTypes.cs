// Stand-in for ABB's RobApi (RobotStudio.Services.RobApi) and the IRC5 controllers it talks to:
// the values and small types that the job side reads.
using System;

namespace RobotStudio.Services.RobApi
{
    public enum RobHResult : uint
    {
        E_ROB_FAILURE = 0x80004005,
        E_ROB_NOT_SUPPORTED = 0xC0040401,
        E_ROB_INVALID_CONTROLLER = 0xC0040402,
        E_ROB_COM_FAILURE = 0xC0040403,
        E_ROB_INVALID_LOGIN_CREDENTIALS = 0xC0040404,
        E_ROB_IN_SYSTEM_FAILURE = 0xC0040405,
        E_ROB_NOT_MASTER = 0xC0040406,
        E_ROB_NOT_FOUND = 0xC0040407,
        E_ROB_TEXT_NOT_FOUND = 0xC0049005,
    }

    public class RobApiException : Exception
    {
        public RobApiException(RobHResult hresult, string message = null)
            : base(message ?? hresult.ToString())
        {
            RobHResult = hresult;
            HResult = unchecked((int)hresult);
        }

        public RobHResult RobHResult { get; }
    }

    public class RobCredentials
    {
        public RobCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public static RobCredentials Default => new RobCredentials("Default User", "robotics");

        public string UserName { get; }
        public string Password { get; }
    }

    public enum RobCtrlType { Real, Vc, Virtual = Vc }

    public enum RobCtrlAvailability { NotAvailable, Available }

    public enum RobControllerState { Init, MotorsOn, MotorsOff, GuardStop, EmergencyStop, SysFail }

    public enum RobControllerExecutionState { Ready, Stopped, Running }

    public enum RobControllerOperatingMode { Auto, ManualReducedSpeed, ManualFullSpeed }

    public enum RobMastershipResource { Controller, Motion, Rapid }

    public enum RobRestartMode { Warm, Cold, Reset, ResetRapid }

    public enum RobControllerInfoType { InfoT1, InfoT2 }

    public enum RobUasConfigPart { NAM, UAS_GROUP }

    [Flags]
    public enum RobModuleAttributes { None = 0, SysModule = 1, NoView = 2, ReadOnly = 4 }

    public enum RobStorageDeviceType { Unknown, Flash, Hd, Usb, Ram }

    public enum RobEventLogDomain { Common, Operational, System, Hardware, Program, Motion, Io, User, Safety, Internal, Process, Configuration, RAPID, Connected }

    public enum RobEventLogMessageType { Information = 1, Warning = 2, Error = 3 }

    [Flags]
    public enum RobSymbolType { None = 0, DataType = 1, DataDeclaration = 2, RecordComponent = 4, Module = 8, Routine = 16 }

    public class RobControllerInfo
    {
        public string SystemId { get; set; }
        public string SystemName { get; set; }
        public string ControllerName { get; set; }
        public string CtrlId { get; set; }
        public RobCtrlType Type { get; set; }
        public string VCSystemPath { get; set; }
        public string IPAddress { get; set; }
        public string HostName { get; set; }
        public string RobotWareVersion { get; set; }
    }

    public class RobObjectInfo
    {
        public string Name { get; set; }
        public string Type { get; set; }
    }

    public class RobMechUnitModeInfo
    {
        public string Name { get; set; }
    }

    public class RobStorageDevice
    {
        public string DeviceName { get; set; }
        public RobStorageDeviceType DeviceType { get; set; }
        public bool ShowDevice { get; set; }
        public bool Enabled { get; set; }
        public bool ReadOnly { get; set; }
    }

    public struct RobPos
    {
        public RobPos(int line, int column)
        {
            Line = line;
            Column = column;
        }

        public int Line { get; }
        public int Column { get; }
    }

    public class RobEventLogMessage
    {
        public int SeqNo { get; set; }
        public int Domain { get; set; }
        public int Number { get; set; }
        public RobEventLogMessageType Type { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Title { get; set; }
    }

    public class RobSymbolSearchProperties
    {
        public RobSymbolType SymbolTypes { get; set; }
        public string BlockUrl { get; set; }
        public string RegEx { get; set; }
        public bool Recursive { get; set; }
        public string DataType { get; set; }
    }

    public class RobSymbol
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class RobSymbolDataType : RobSymbol { }

    public class RobSymbolAtomic : RobSymbolDataType { }

    public class RobSymbolAlias : RobSymbolDataType { }

    public class RobSymbolRecord : RobSymbolDataType { }

    public class RobSymbolRecordComponent : RobSymbol
    {
        public int ComponentNum { get; set; }
        public string TypeUrl { get; set; }
    }

    public class RobSymbolDataDeclaration : RobSymbol
    {
        public string DataType { get; set; }
        public string TypeUrl { get; set; }
        public int[] Dimensions { get; set; }

        // The declaration's initial value, compacted; null when it has none.
        internal string Value { get; set; }
    }
}
