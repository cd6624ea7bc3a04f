// Stand-in for the MIVONEX RT platform host: it plays the platform's part for one activity and no more.
// It creates the activity from Enterprise.dll, gives it its configuration and activity info, builds the input
// document from JSON, calls Process once (or one timer tick) and prints the resulting documents as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MIVONEX.Common.DTO;
using MIVONEX.Common.Interfaces.Activities;
using MIVONEX.RT.API.Activity;
using MIVONEX.RT.API.Document;
using MIVONEX.RT.API.Interfaces;
using MIVONEX.RT.API.Utils;
using Newtonsoft.Json.Linq;

namespace MIVONEX.RT.Host
{
    public static class Host
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: MIVONEX.RT.Host.exe <activity type name> <config.json> [<document.json>]");
                return 2;
            }
            try
            {
                Console.WriteLine(Run(args[0], args[1], args.Length > 2 ? args[2] : null));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine((ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex).ToString());
                return 1;
            }
        }

        /// <summary>Runs the activity once and returns the resulting documents as JSON.</summary>
        public static string Run(string activityTypeName, string configPath, string documentPath)
        {
            Type activityType = Assembly.Load("Enterprise").GetType(activityTypeName, true);
            JObject config = JObject.Parse(File.ReadAllText(configPath));
            RegisterDocumentTypes(config);

            Type baseType = activityType.BaseType;
            while (baseType != null && !(baseType.IsGenericType && (baseType.GetGenericTypeDefinition() == typeof(MIVONEXUnattendedAbstract<>) || baseType.GetGenericTypeDefinition() == typeof(MIVONEXProcessTimerAbstract<>))))
                baseType = baseType.BaseType;
            if (baseType == null) throw new ArgumentException(activityTypeName + " is not an activity.");

            object activity = Activator.CreateInstance(activityType);
            activityType.GetProperty("ActivityConfiguration").SetValue(activity, config.ToObject(baseType.GetGenericArguments()[0]));
            activityType.GetProperty("ActivityInfo").SetValue(activity, new DtoActivityInstanceInfo
            {
                ActivityInstanceID = 1,
                ActivityInstanceName = activityType.Name,
                Process = new DtoProcessInfo { ProcessID = 1, ProcessName = "MIVONEX.RT.Host", ProcessVersionMajor = 1, ProcessVersionMinor = 0 }
            });
            (activity as ISTGActivityNotification)?.SetPlatformHeartbeatDelegate(() => { });

            if (baseType.GetGenericTypeDefinition() == typeof(MIVONEXProcessTimerAbstract<>))
            {
                var process = new InMemoryProcess();
                activityType.GetMethod("Process", new[] { typeof(ISTGProcess), typeof(ISTGConfiguration) }).Invoke(activity, new object[] { process, process });
                return new JArray(process.WorkItems.Select(w => new JObject
                {
                    ["workItemID"] = w.WorkItemID, ["status"] = w.Status.ToString(), ["message"] = w.Message,
                    ["document"] = process.Documents.ContainsKey(w.WorkItemID) ? DocumentJsonWriter.ToJson(process.Documents[w.WorkItemID]) : null
                })).ToString();
            }

            if (documentPath == null) throw new ArgumentException("An unattended activity needs a document.json.");
            JObject documentJson = JObject.Parse(File.ReadAllText(documentPath));
            RegisterDocumentTypes(documentJson);
            var workItem = new DtoWorkItemData { WorkItemID = 1, ProcessID = 1, ActivityInstanceID = 1 };
            var root = new MIVONEXDocument(workItem);
            BuildDocument(root, documentJson, Path.GetDirectoryName(Path.GetFullPath(documentPath)));
            activityType.GetMethod("Process", new[] { typeof(DtoWorkItemData), typeof(MIVONEXDocument) }).Invoke(activity, new object[] { workItem, root });
            return DocumentJsonWriter.Write(root);
        }

        /// <summary>"documentTypes": [{"name": "Invoice", "fields": {"Number": "String"}, "tables": {"Items": {"Pos": "Integer"}}}]</summary>
        private static void RegisterDocumentTypes(JObject json)
        {
            foreach (JObject type in json["documentTypes"] ?? new JArray())
            {
                MIVONEXDocumentType.Register(new MIVONEXDocumentType((string)type["name"],
                    DataTypes(type["fields"] as JObject),
                    ((type["tables"] as JObject) ?? new JObject()).Properties().ToDictionary(t => t.Name, t => DataTypes((JObject)t.Value))));
            }
        }

        private static IDictionary<string, DtoMIVONEXDataType> DataTypes(JObject json) =>
            (json ?? new JObject()).Properties().ToDictionary(p => p.Name, p => (DtoMIVONEXDataType)Enum.Parse(typeof(DtoMIVONEXDataType), (string)p.Value));

        private static void BuildDocument(MIVONEXDocument document, JObject json, string baseFolder)
        {
            document.Name = (string)json["name"];
            if (json["id"] != null) document.ID = (Guid)json["id"];
            if (json["documentType"] != null) document.Initialize((string)json["documentType"]);
            foreach (JProperty cv in (json["customValues"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                document.AddCustomValue(cv.Name, (string)cv.Value, false);
            foreach (JProperty extension in (json["extensions"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                document.Extensions[extension.Name] = extension.Value.ToString(Newtonsoft.Json.Formatting.None);
            foreach (JProperty field in (json["indexFields"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                document.IndexFields.First(f => f.FieldName == field.Name).FieldValue.SetText((string)field.Value);
            var mediaByFile = new Dictionary<string, MIVONEXMedia>();
            foreach (JObject pageJson in json["pages"] ?? new JArray())
            {
                var page = new MIVONEXPage();
                if (pageJson["id"] != null) page.ID = (Guid)pageJson["id"];
                document.AppendPage(page);
                string file = (string)pageJson["media"];
                MIVONEXMedia media;
                if (!mediaByFile.TryGetValue(file, out media))
                {
                    string path = Path.Combine(baseFolder, file);
                    mediaByFile[file] = media = MIVONEXMedia.Initialize(Path.GetFileName(path), MediaType(path), path, false);
                    document.AppendMedia(media);
                }
                page.AppendMedia(media, new MIVONEXImageBasedPageLocation(media.ID, (int?)pageJson["frame"] ?? 0, 0, 0, 0, 0), true);
                page.IsVisibile = (bool?)pageJson["visible"] ?? true;
                foreach (JProperty cv in (pageJson["customValues"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                    page.AddCustomValue(cv.Name, (string)cv.Value, false);
            }
            foreach (JObject childJson in json["childDocuments"] ?? new JArray())
                BuildDocument(document.AppendChild(new MIVONEXDocument()), childJson, baseFolder);
        }

        private static DtoMediaType MediaType(string path)
        {
            string name;
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".tif": case ".tiff": name = "Tiff"; break;
                case ".pdf": name = "PDF"; break;
                case ".jpg": case ".jpeg": name = "Jpg"; break;
                case ".txt": case ".json": name = "Text"; break;
                default: name = "UnknownBinaryFile"; break;
            }
            return MIVONEXMedia.AvailableMediaTypes.First(t => t.MediaTypeName == name);
        }
    }

    /// <summary>The process and configuration layers of one timer tick: work items are numbered and kept in memory.</summary>
    public class InMemoryProcess : ISTGProcess, ISTGConfiguration
    {
        public List<DtoWorkItemData> WorkItems { get; } = new List<DtoWorkItemData>();
        public Dictionary<int, MIVONEXDocument> Documents { get; } = new Dictionary<int, MIVONEXDocument>();

        public DtoWorkItemData CreateWorkItem(DtoWorkItemData request)
        {
            var workItem = new DtoWorkItemData { WorkItemID = WorkItems.Count + 1, ProcessID = request.ProcessID, ActivityInstanceID = request.ActivityInstanceID };
            WorkItems.Add(workItem);
            return workItem;
        }

        public void CommitWorkItem(DtoWorkItemData workItem)
        {
            if (workItem.Status != DtoWorkItemStatus.Error) workItem.Status = DtoWorkItemStatus.Committed;
        }

        public void MoveWorkItemInProcess(DtoActivityProcessDefinition processDefinition, MIVONEXDocument rootDocument, DtoWorkItemData workItem, ISTGConfiguration configurationLayer)
        {
            workItem.Status = DtoWorkItemStatus.Moved;
            Documents[workItem.WorkItemID] = rootDocument;
        }

        public DtoActivityProcessDefinition LoadActivityInstanceProcessSettings(DtoActivityInstanceInfo activityInstance) =>
            new DtoActivityProcessDefinition { ActivityInstanceID = activityInstance.ActivityInstanceID, ProcessID = activityInstance.Process.ProcessID };
    }
}
