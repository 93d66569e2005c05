using System;
using System.IO;
using System.Linq;
using RobotStudio.FleetManagement.Core.Communication;
using Xunit;

namespace RobotStudio.FleetManagement.Tests
{
    /// <summary>
    /// Writes two controllers for the RobApi stand-in in a new controllers directory and points
    /// FLEETMGMT_CONTROLLERS at it: a virtual one (LocalVC/vc1) and a real one at 127.0.0.1.
    /// </summary>
    public static class ControllerFolder
    {
        public const string VcAddress = "LocalVC/vc1";
        public static readonly JobExecutionStage V = JobExecutionStage.Verify, E = JobExecutionStage.Execute;
        /// <summary>
        /// Shared static state: Write sets it, and all tests read it. This only works because
        /// JobFixture turns off parallel test runs.
        /// </summary>
        public static string Dir;
        public static string Vc => Path.Combine(Dir, "vc");
        public static string Real => Path.Combine(Dir, "real");

        /// <summary>
        /// Pairs of Url=value separated by ';'; each pair becomes a Value element, so no value may
        /// contain ';' or '='. Serial parts 1200 and 5017 give the "1200-5017" the tests expect.
        /// Two joints with LOCKED_j1 give AxisLocked values 1 and 0.
        /// </summary>
        const string Values = "CONFIG/SYS/CAB_TASKS/T_BG/Type=STATIC;CONFIG/MOC/MECHANICAL_UNIT/ROB_1/use_robot=ROB_1;" +
            "CONFIG/MOC/ROBOT/ROB_1/use_robot_type=T1;CONFIG/MOC/ROBOT/ROB_1/use_robot_serial_number=ROB_1;" +
            "CONFIG/MOC/ROBOT/ROB_1/use_joint_0=LOCKED_j1;CONFIG/MOC/ROBOT_TYPE/T1/no_of_joints=2;" +
            "CONFIG/MOC/ROBOT_SERIAL_NUMBER/ROB_1/robot_serial_number_high_part=1200;" +
            "CONFIG/MOC/ROBOT_SERIAL_NUMBER/ROB_1/robot_serial_number_low_part=5017;SIS/ROB_1/production_time_h=412";

        /// <summary>
        /// CompareUasTests edits the exact strings "! kg", "nCount:=42" and "MoveL pHome". The
        /// search tests count lines and declarations in this text, so changing it changes their
        /// expected numbers.
        /// </summary>
        const string Main = @"MODULE Main
  RECORD part
    string name;
    num weight; ! kg
  ENDRECORD
  CONST robtarget pHome:=[[364,0,594],[0.5,0,0.866,0],[0,0,0,0],[9E+09,9E+09,9E+09,9E+09,9E+09,9E+09]];
  PERS num nCount:=42;
  VAR num nArr{2}:=[1, 2];
  PERS part parts{2}:=[[""a;b"",1.5],
    [""c"",2]];
  VAR part pNone;
  PROC main()
    VAR num nLocal:=5;
    MoveL pHome,v100,fine,tool0;
    nCount:=nCount+1; ! MoveL in a comment
  ENDPROC
ENDMODULE
";

        /// <summary>Runs one action on one device through JobEngine's default container: the device's last result.</summary>
        public static JobResult Run(JobExecutionStage stage, string address, ActionInfo action, JobParameters p = null, DeviceInfo device = null, JobSettings s = null)
        {
            // When a device is given, address is not used, which is why callers pass null for it.
            device = device ?? new DeviceInfo { NetworkAddress = address };
            p = p ?? new JobParameters { UseDefaultCredentials = true };
            // The result is looked up under the device's own address, so it is still found when
            // address is null.
            return Jobs.Run(stage, s ?? new JobSettings(), p, new[] { device }, action).Final(device.NetworkAddress);
        }

        public static void Ok(JobResult r, string text = null)
        {
            // r.Text becomes the failure message, so a failed run shows the job's own error text.
            Assert.True(SuccessLevel.Success == r.SuccessLevel, r.Text);
            if (text != null) Assert.Equal(text, r.Text);
        }

        /// <summary>
        /// The attributes are added to the Controller element, for example State or ClockOffset.
        /// The option text is written into systeminfo.xml, and ErrorPaths checks the effect of
        /// changing it.
        /// </summary>
        public static void Write(string attributes = "", string option = "616-1 PC Interface")
        {
            Dir = Jobs.NewDirectory();
            Environment.SetEnvironmentVariable("FLEETMGMT_CONTROLLERS", Dir);
            Controller(Vc, "SystemId='vc1' Type='Virtual' " + attributes, option);
            Controller(Real, "SystemId='r1' Type='Real' Address='127.0.0.1' " + attributes, option);
        }

        static void Controller(string dir, string attributes, string option)
        {
            // The folder name, "vc" or "real", gives vcSys, vcCtrl and vc-id, and likewise
            // realSys, realCtrl and real-id.
            var name = Path.GetFileName(dir);
            // The local time h hours from now, in the sortable "s" format with no zone. Messages 1
            // and 3 are therefore one and two hours old, while message 2 keeps a fixed date in
            // 2020.
            Func<int, string> time = h => DateTime.Now.AddHours(h).ToString("s");
            Put(dir, "controller.xml", $"<Controller {attributes} SystemName='{name}Sys' ControllerName='{name}Ctrl' CtrlId='{name}-id' " +
                "RobotWareVersion='6.13.0' TimeServer='127.0.0.5' TimeZone='UTC'>" +
                "<User Name='Default User' Password='robotics' Grants='UAS_BACKUP'/><User Name='Op' Password='secret'/>" +
                string.Concat(Values.Split(';').Select(v => v.Split('=')).Select(v => $"<Value Url='{v[0]}'>{v[1]}</Value>")) +
                $"<Message SeqNo='1' Domain='1' Number='12' Type='Information' Time='{time(-1)}' Title='Motors ON'/>" +
                "<Message SeqNo='2' Domain='1' Number='11' Type='Warning' Time='2020-01-01T10:00:00' Title='Old warning'/>" +
                $"<Message SeqNo='3' Domain='5' Number='20' Type='Error' Time='{time(-2)}' Title='Joint error'/></Controller>");
            Put(dir, "systeminfo.xml", "<SystemInformation><UsedMedia><Media name='RobotWare' version='6.13.0'/></UsedMedia>" +
                $"<ControlModule><Option descr='{option}'/></ControlModule></SystemInformation>");
            Put(dir, "HOME/Logs/run.log", "run 1\n");
            Put(dir, "RAPID/T_ROB1/Main.mod", Main);
            Put(dir, "RAPID/T_ROB1/user.sys", "MODULE user(SYSMODULE)\n  PERS num nSys:=7;\nENDMODULE\n");
            Put(dir, "RAPID/T_BG/Bg.mod", "MODULE Bg\n  VAR num nBg:=1;\nENDMODULE\n");
        }

        public static string Put(string dir, string file, string text)
        {
            var path = Path.Combine(dir, file);
            // Creates any missing parent folders, so callers can pass nested relative paths such
            // as RAPID/T_ROB1/New.mod.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }
    }
}
