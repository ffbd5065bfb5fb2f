/*
 * Tracks one device line and the calls on it. Name and AddressId are read through the wrapped
 * Line, so a null line makes them throw. getCalls returns clones, while Clone copies only the
 * list, sharing the same Line and CallInfo objects.
 */
using System;
using System.Collections;
namespace PELDEBEX.Client.Phone.DeviceState
{
    [Serializable()]
    public class LineInfo : System.ICloneable
    {
        private PELDEBEX.Client.Phone.Device.Line m_line;
        private System.Collections.ArrayList m_callInfo;

        #region Properties
        public PELDEBEX.Client.Phone.Device.Line Line { get { return m_line; } }
        public int AddressId { get { return m_line.AddressId; } }
        public string Name { get { return m_line.Name; } }
        #endregion

        public LineInfo(PELDEBEX.Client.Phone.Device.Line line)
        {
            m_line = line;
            m_callInfo = new ArrayList();
        }

        public void clear()
        {
            m_callInfo.Clear();
        }

        public void addCall(CallInfo call)
        {
            // Contains compares by reference, since CallInfo does not override Equals, so each
            // call object is held at most once.
            if (m_callInfo.Contains(call)) return;
            m_callInfo.Add(call);
        }

        public void removeCall(CallInfo call)
        {
            // A clone from getCalls is a different object, so passing it here removes nothing.
            if (!m_callInfo.Contains(call)) return;
            m_callInfo.Remove(call);
        }

        public int CallCount
        {
            get { return m_callInfo.Count; }
        }

        public CallInfo[] getCalls()
        {
            CallInfo[] calls = new CallInfo[m_callInfo.Count];

            for (int i = 0; i < m_callInfo.Count; i++)
                calls[i] = (CallInfo)((CallInfo)m_callInfo[i]).Clone();

            return calls;
        }

        #region ICloneable Members

        public object Clone()
        {
            LineInfo lineInfo = new LineInfo(Line);
            lineInfo.m_callInfo.AddRange(m_callInfo.ToArray(typeof(PELDEBEX.Client.Phone.DeviceState.CallInfo)));
            return lineInfo;
        }

        #endregion
    }
}
