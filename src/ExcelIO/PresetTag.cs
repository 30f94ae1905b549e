/*
 * Plain data holders for a saved chart preset and its per-channel settings, which the XML
 * serializer reads and writes through their public fields.
 */
using System.Collections.Generic;

namespace FenvoNo.ExcelIO
{
    public class PresetTag
    {
        public string Tag = "";
        public int Index = -1;
        public bool Visible = true;
        public int Inc = -1;
        public string Color = "";
        public float Width = 1.5f;
        public int Decimals = 2;

        // Per-channel Y clamp.
        public double AxisMin = double.NaN;
        public double AxisMax = double.NaN;
        public bool LegendHidden;

        // Per-channel line style.
        public bool Fill;
        public bool Log;
        public int Dash;
    }

    public class PresetData
    {
        /// <summary>
        /// XmlIgnore keeps Slot and Thumbnail out of the XML, so both come back at their defaults
        /// after loading and must be set separately.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public int Slot;
        public string Name = "";
        public System.DateTime Saved;
        public string Sheet = "";

        public double X0, X1, C1, C2;
        public int ActiveCursor = 1;
        public bool AutoY = true;

        public bool Normalized;
        public string Selected = "";

        public int ViewKind;
        public int DiagramMode = 0;
        public bool ChartRolling = false;
        public int DiagramIndex = -1;
        /// <summary>
        /// Starts as an empty list, so a preset without tags never yields null here.
        /// </summary>
        public List<PresetTag> Tags = new List<PresetTag>();
        public string Annotations = "";

        public string ChartSheet = "";

        [System.Xml.Serialization.XmlIgnore]
        public byte[] Thumbnail;
    }
}
