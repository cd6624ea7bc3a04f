/*
 * Records nested timing intervals in milliseconds as a tree. Each node keeps a start and end tick,
 * read as Environment.TickCount minus an offset, plus a list of child nodes. Callers build the
 * tree by creating a node, attaching it with AddSubMeasurement, and later calling End. A value of
 * -1 marks a tick not yet taken. Durations are computed on read, and the whole tree can be
 * flattened to CSV rows or serialized to JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVONEX.Nop
{
    public class MIVONEXPerformanceMeasure
    {
        /// <summary>
        /// This is subtracted from every tick so that times read relative to a chosen zero. Passing
        /// the root's offset to each child keeps all nodes on one time base.
        /// </summary>
        public long TickOffset { get; set; }

        public long GetTick()
        {
            return System.Environment.TickCount - TickOffset;
        }

        public MIVONEXPerformanceMeasure(CodeSegmetType codeSegment, String csid, String operation, bool start)
            : this(codeSegment, csid, operation, start, 0)
        {
        }
        /// <summary>
        /// Both ticks are set to -1 before Start may run, because Start records a tick only while
        /// StartedAt is still -1.
        /// </summary>
        public MIVONEXPerformanceMeasure(CodeSegmetType codeSegment, String csid, String operation, bool start, long tickoff)
        {
            this.CodeSegment = codeSegment;
            this.CodeSegmentId = csid;
            this.Operation = operation;
            this.EndedAt = -1;
            this.StartedAt = -1;
            this.TickOffset = tickoff;
            this.SubMeasurements = new List<MIVONEXPerformanceMeasure>();
            if (start)
                Start();
        }

        public void Start()
        {
            // Repeated calls keep the first tick, so a node created with start true ignores later
            // Start calls. StartedAt can still be overwritten directly through its setter.
            StartedAt = (!IsStarted() ? GetTick() : StartedAt);
        }

        public void End()
        {
            // Ending a node that was never started does nothing, and only the first End counts.
            if (IsStarted() && !IsEnded())
            {
                EndedAt = (!IsEnded() ? GetTick() : EndedAt);
            }
        }

        public bool IsStarted()
        {
            return StartedAt != -1;
        }

        public bool IsEnded()
        {
            return EndedAt != -1;
        }

        /// <summary>
        /// Returns the same object it was given, so a caller can create, attach and keep a child in
        /// one expression.
        /// </summary>
        public MIVONEXPerformanceMeasure AddSubMeasurement(MIVONEXPerformanceMeasure m)
        {
            this.SubMeasurements.Add(m);
            return (m);
        }



        [JsonConverter(typeof(StringEnumConverter))]
        public CodeSegmetType CodeSegment { get; set; }
        public enum CodeSegmetType { Process, Activity, WorkItem, Document, Page, CustomValue, Extension, Media, Network, Database }

        public string CodeSegmentId { get; set; }

        public string Operation { get; set; }

        public long StartedAt { get; set; }
        public long EndedAt { get; set; }

        [JsonProperty(PropertyName = "Duration")]
        public long Duration
        {
            get
            {
                // Example: a node started at 10 and ended at 60 gives 50. If either tick is
                // missing, the result is -1.
                if (!(IsStarted() && IsEnded()))
                    return -1;
                return this.EndedAt - this.StartedAt;
            }
        }
        [JsonProperty(PropertyName = "SubMeaasurementsDurration")]

        public long SubMeaasurementsDurration
        {
            get
            {
                long subMeaasurementsDurration = 0;
                foreach (MIVONEXPerformanceMeasure subMeasurment in SubMeasurements)
                {
                    // Children that have not ended add 0 here rather than their Duration of -1.
                    subMeaasurementsDurration += subMeasurment.IsEnded() ? subMeasurment.Duration : 0;
                }
                return subMeaasurementsDurration;
            }
        }
        [JsonProperty(PropertyName = "SegmentDurration")]
        public long SegmentDurration
        {
            // This is the time spent in this node outside its ended children. For example, a node
            // running from 0 to 50 with children of 10 and 15 gives 50 - 25 = 25.
            get { return this.Duration - this.SubMeaasurementsDurration; }
        }

        public List<MIVONEXPerformanceMeasure> SubMeasurements { get; set; }

        private void _ToCSV(List<string> mlst, MIVONEXPerformanceMeasure m)
        {
            // Writes one row for this node and then recurses into its children. Rows therefore
            // come out in depth-first order, with each parent before its subtree.
            mlst.Add("\"" + m.CodeSegment.ToString() + "\",\"" + m.CodeSegmentId + "\",\"" + m.Operation + "\"," +
                     m.StartedAt + "," +
            m.EndedAt + "," + m.Duration + "," + m.SegmentDurration + "," + m.SubMeaasurementsDurration);

            foreach (MIVONEXPerformanceMeasure sm in m.SubMeasurements)
                _ToCSV(mlst, sm);

        }

        public String ToCSV()
        {
            List<String> mlst = new List<string>();
            mlst.Add("CodeSegment,CodeSegmentId,Operation,StartedAt,EndedAt,Duration,SegmentDurration,SubMeaasurementsDurration");

            _ToCSV(mlst, this);
            // Rows are joined with the literal marker [EOL], not a newline, so the whole CSV comes
            // back as a single line of text.
            return String.Join("[EOL]", mlst.ToArray());
        }

        public String ToJSON()
        {
            // Serializes the whole tree through SubMeasurements, including the computed Duration
            // and the two derived totals. CodeSegment is written as its enum name because of the
            // StringEnumConverter.
            return JsonConvert.SerializeObject(this);
        }


    }
}
