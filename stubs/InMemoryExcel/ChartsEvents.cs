// Part of the in-memory Excel stand-in (see Application.cs): Excel's application events through COM connection
// points. A sink advised on the connection point of an events interface (found by its GUID) gets SheetChange
// (DispId 1564) for every write of a value or formula, by the user or by code;
// the call goes by DispId, as Excel's IDispatch call does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace InMemoryExcel
{
    public partial class Application : IConnectionPointContainer
    {
        const int SheetChangeId = 1564;
        readonly Dictionary<Guid, EventPoint> _points = new Dictionary<Guid, EventPoint>();

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (!_points.TryGetValue(riid, out var p)) _points[riid] = p = new EventPoint(this, riid);
            ppCP = p;
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) => throw new NotSupportedException();

        internal void RaiseSheetChange(Worksheet sh, Range target)
        {
            foreach (var p in _points.Values.ToList()) p.Raise(SheetChangeId, sh, target);
        }
    }

    public partial class Range
    {
        void Changed() => Application.RaiseSheetChange(Worksheet, this);
    }

    /// <summary>One events interface's connection point: the advised sinks by cookie.</summary>
    public class EventPoint : IConnectionPoint
    {
        readonly Application _app;
        readonly Guid _iid;
        readonly Dictionary<int, object> _sinks = new Dictionary<int, object>();
        int _next;

        internal EventPoint(Application app, Guid iid) { _app = app; _iid = iid; }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            pdwCookie = ++_next;
            _sinks[pdwCookie] = pUnkSink;
        }

        public void Unadvise(int dwCookie)
        {
            if (!_sinks.Remove(dwCookie)) throw new ArgumentException("Unknown cookie");
        }

        public void GetConnectionInterface(out Guid pIID) => pIID = _iid;

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) => ppCPC = _app;

        public void EnumConnections(out IEnumConnections ppEnum) => throw new NotSupportedException();

        /// <summary>Calls the member with this DispId of the sink's events interface, when it has one.</summary>
        internal void Raise(int dispId, params object[] args)
        {
            foreach (object sink in _sinks.Values.ToList())
            {
                Type events = sink.GetType().GetInterfaces().FirstOrDefault(i => i.GUID == _iid);
                MethodInfo m = events?.GetMethods().FirstOrDefault(x => x.GetCustomAttribute<DispIdAttribute>()?.Value == dispId);
                m?.Invoke(sink, args);
            }
        }
    }
}
