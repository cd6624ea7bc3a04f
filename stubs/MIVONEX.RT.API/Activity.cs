// Stand-in for the MIVONEX RT platform's activity base classes and process layer (MIVONEX.RT.API.Activity, .Interfaces).
// Written from the callers in this tree only.
using System;
using MIVONEX.Common.DTO;
using MIVONEX.Common.Interfaces;
using MIVONEX.RT.API.Document;

namespace MIVONEX.RT.API.Activity
{
    /// <summary>Base of every activity configuration; the platform fills it from the configuration JSON.</summary>
    public class ActivityConfigBase<T>
    {
    }

    /// <summary>An activity that the platform calls once for every work item that reaches it.</summary>
    public abstract class MIVONEXUnattendedAbstract<TConfig>
    {
        public TConfig ActivityConfiguration { get; set; }
        public DtoActivityInstanceInfo ActivityInfo { get; set; }

        public abstract void Process(DtoWorkItemData workItemInProgress, MIVONEXDocument documentToProcess);
    }

    /// <summary>An activity that the platform calls on every timer tick; it creates work items itself.</summary>
    public abstract class MIVONEXProcessTimerAbstract<TConfig>
    {
        public TConfig ActivityConfiguration { get; set; }
        public DtoActivityInstanceInfo ActivityInfo { get; set; }
        public IPlatformLogger Log { get; set; } = new ConsoleLogger();

        public abstract void Process(MIVONEX.RT.API.Interfaces.ISTGProcess processLayer, MIVONEX.RT.API.Interfaces.ISTGConfiguration configurationLayer);
    }

    /// <summary>The platform log: every line goes to standard error.</summary>
    internal class ConsoleLogger : IPlatformLogger
    {
        public void DebugFormat(string format, params object[] args) { Write("DEBUG", format, args); }
        public void InfoFormat(string format, params object[] args) { Write("INFO", format, args); }
        public void WarnFormat(string format, params object[] args) { Write("WARN", format, args); }
        public void ErrorFormat(string format, params object[] args) { Write("ERROR", format, args); }

        private static void Write(string level, string format, object[] args)
        {
            Console.Error.WriteLine(level + " " + (args == null || args.Length == 0 ? format : string.Format(format, args)));
        }
    }
}

namespace MIVONEX.RT.API.Interfaces
{
    /// <summary>The process layer a timer activity creates and routes its work items through.</summary>
    public interface ISTGProcess
    {
        DtoWorkItemData CreateWorkItem(DtoWorkItemData request);
        void CommitWorkItem(DtoWorkItemData workItem);
        void MoveWorkItemInProcess(DtoActivityProcessDefinition processDefinition, MIVONEXDocument rootDocument, DtoWorkItemData workItem, ISTGConfiguration configurationLayer);
    }

    /// <summary>The configuration layer: the process settings of an activity instance.</summary>
    public interface ISTGConfiguration
    {
        DtoActivityProcessDefinition LoadActivityInstanceProcessSettings(DtoActivityInstanceInfo activityInstance);
    }
}
