// Stand-in for the MIVONEX RT platform's data transfer objects (MIVONEX.Common.DTO*) and configuration-UI attributes.
// Written from the callers in this tree only.
using System;

namespace MIVONEX.Common.DTO
{
    public enum DtoWorkItemStatus { InProgress, Moved, Committed, Error }

    public class DtoWorkItemData
    {
        public int WorkItemID { get; set; }
        public int ProcessID { get; set; }
        public int ActivityInstanceID { get; set; }
        public DtoWorkItemStatus Status { get; set; }
        public string Message { get; set; }
    }

    public class DtoProcessInfo
    {
        public int ProcessID { get; set; }
        public string ProcessName { get; set; }
        public int ProcessVersionMajor { get; set; }
        public int ProcessVersionMinor { get; set; }
    }

    public class DtoActivityInstanceInfo
    {
        public int ActivityInstanceID { get; set; }
        public string ActivityInstanceName { get; set; }
        public DtoProcessInfo Process { get; set; }
    }

    /// <summary>The routing of an activity instance inside its process: where its work items go next.</summary>
    public class DtoActivityProcessDefinition
    {
        public int ActivityInstanceID { get; set; }
        public int ProcessID { get; set; }
    }

    public class DtoMediaType
    {
        public int MediaTypeID { get; set; }
        public string MediaTypeName { get; set; }
        public string MediaTypeMimeType { get; set; }
        public bool IsSystemMediaType { get; set; }
    }

    public enum DtoMIVONEXDataType { String, Number, Boolean, Char, DateTime, Decimal, Double, Integer, Long, Short }
}

namespace MIVONEX.Common.DTO.Document
{
    [Flags]
    public enum DtoPageFlags { None = 0, Rotate90 = 1, Rotate180 = 2, Rotate270 = 4, Mirrored = 8, FreeRotate = 16 }
}

namespace MIVONEX.Common.DTO.Metadata
{
    /// <summary>How the dashboard shows a configuration property (names as the activities use them).</summary>
    public enum InputType { Text, String, Bool, Boolean, Checkbox, CheckBox, YesNoOption, DropDownList, Enumeration, NumericBox, TextAreaInfo }

    [AttributeUsage(AttributeTargets.Property)]
    public class InputTypeAttribute : Attribute
    {
        public InputTypeAttribute(InputType inputType) { InputType = inputType; }
        /// <param name="options">JSON list of the Key/Value pairs the dashboard offers.</param>
        public InputTypeAttribute(InputType inputType, string options) : this(inputType) { Options = options; }
        public InputTypeAttribute(InputType inputType, Type enumType) : this(inputType) { EnumType = enumType; }
        public InputType InputType { get; }
        public string Options { get; }
        public Type EnumType { get; }
    }

    /// <summary>The property may take its value from a process variable.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class VariableInputAttribute : Attribute
    {
        public VariableInputAttribute(bool isVariable, InputType inputType) { IsVariable = isVariable; InputType = inputType; }
        public bool IsVariable { get; }
        public InputType InputType { get; }
    }

    /// <summary>The property is not shown on the dashboard.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute { }
}

namespace MIVONEX.Common.Interfaces
{
    public interface IPlatformLogger
    {
        void DebugFormat(string format, params object[] args);
        void InfoFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
    }
}

namespace MIVONEX.Common.Interfaces.Activities
{
    public delegate void PlatformHeartbeatDelegate();

    /// <summary>An activity the platform notifies: it is handed a heartbeat and may be asked to stop.</summary>
    public interface ISTGActivityNotification
    {
        void SetPlatformHeartbeatDelegate(PlatformHeartbeatDelegate heartbeatDelegate);
        void Terminate();
    }
}

// Namespaces that the tree imports without using anything from them.
namespace MIVONEX.Common { internal static class NamespaceMarker { } }
namespace MIVONEX.Common.UT { internal static class NamespaceMarker { } }
namespace MIVONEX.Common.Utilities { internal static class NamespaceMarker { } }
namespace MIVONEX.Common.Utilities.Messages { internal static class NamespaceMarker { } }
namespace MIVONEX.RT.API { internal static class NamespaceMarker { } }
namespace MIVONEX.RT.API.Document.Enum { internal static class NamespaceMarker { } }
namespace MIVONEX.RT.API.Document.Helper { internal static class NamespaceMarker { } }
