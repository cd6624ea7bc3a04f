// Part of the MIVONEX RT platform stand-in: writes a document tree as JSON (used by MIVONEXDocument.Save and the host runner).
using System.IO;
using System.Linq;
using MIVONEX.RT.API.Document;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIVONEX.RT.API.Utils
{
    public static class DocumentJsonWriter
    {
        public static string Write(MIVONEXDocument document) => ToJson(document).ToString(Formatting.Indented);

        public static JObject ToJson(MIVONEXDocument document)
        {
            var json = new JObject { ["id"] = document.ID.ToString(), ["name"] = document.Name, ["documentType"] = document.DocumentType };
            AddValues(json, document);
            json["indexFields"] = new JArray(document.IndexFields.Select(f => new JObject
            {
                ["name"] = f.FieldName, ["type"] = f.FieldType.ToString(), ["value"] = f.FieldValue.GetText(),
                ["isValid"] = f.IsValid, ["confidence"] = f.Confidence,
                ["location"] = f.Location == null ? null : JObject.FromObject(new { f.Location.MediaFrameIndex, f.Location.Area.Left, f.Location.Area.Top, f.Location.Area.Width, f.Location.Area.Height })
            }));
            json["tables"] = new JArray(document.Tables.Select(t => new JObject
            {
                ["name"] = t.TableName,
                ["rows"] = new JArray(t.Rows.Select(r => new JObject(r.Cells.Select(c => new JProperty(c.ColumnName, c.CellValue.GetText())))))
            }));
            json["media"] = new JArray(document.Media.Select(m => new JObject { ["name"] = m.Name, ["extension"] = m.Extension, ["mediaType"] = m.MediaType?.MediaTypeName, ["bytes"] = Length(m) }));
            json["pages"] = new JArray(document.Pages.Select(p =>
            {
                var page = new JObject { ["index"] = p.PageIndex, ["visible"] = p.IsVisibile, ["flags"] = p.PageFlags.ToString() };
                page["media"] = new JArray(p.Media.Select(m =>
                {
                    var location = p.GetMediaLocation(m) as MIVONEXImageBasedPageLocation;
                    return new JObject
                    {
                        ["name"] = m.Name, ["default"] = m == p.DefaultMedia, ["frame"] = location?.MediaFrameIndex,
                        ["xres"] = location?.XRes, ["yres"] = location?.YRes, ["width"] = location?.Width, ["height"] = location?.Height
                    };
                }));
                AddValues(page, p);
                return page;
            }));
            json["childDocuments"] = new JArray(document.ChildDocuments.Select(ToJson));
            return json;
        }

        private static void AddValues(JObject json, MIVONEXCustomValueHolder holder)
        {
            json["customValues"] = new JObject(holder.CustomValues.Select(cv => new JProperty(cv.Key, cv.Value)));
            json["extensions"] = new JObject(holder.Extensions.Select(e => new JProperty(e.Key, JToken.Parse(e.Value))));
        }

        private static long Length(MIVONEXMedia media)
        {
            var stream = media.MediaStream;
            return stream.CanSeek ? stream.Length : -1;
        }
    }
}
