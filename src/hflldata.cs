/*
 * Holds one shared, lazily created buffer of samples between the reader thread and the UI. AddData
 * appends one sample at a time, and getData hands over all pending samples and empties the buffer.
 * A static mutex guards every access to the list.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace FENVETRA
{
    class hflldata
    {
        List<dataInfor> dataInfor_List = new List<dataInfor>();
        static hflldata g_hflldata;

        public static hflldata getHfllDataInstance()
        {
            if (g_hflldata == null)
            {
                g_hflldata = new hflldata();
            }
            return g_hflldata;
        }

        /// <summary>
        /// Static, so all access to the list goes through the same lock.
        /// </summary>
        static Mutex data_mutex = new Mutex();
        ~hflldata()
        {
            data_mutex.WaitOne();
            if (dataInfor_List.Count > 0)
            {
                dataInfor_List.Clear();
            }
            data_mutex.ReleaseMutex();
        }

        public void AddData(int i1, ushort i2, ushort i3, ushort i4, String s5 )
        {
            data_mutex.WaitOne();
            dataInfor oneData = new dataInfor(i1, i2, i3, i4, s5);
            dataInfor_List.Add(oneData);
            data_mutex.ReleaseMutex();
        }
        /// <summary>
        /// Appends to the caller's list rather than replacing it, then clears, so each sample is
        /// handed out once.
        /// </summary>
        public void getData(ref List<dataInfor> data_List)
        {
            data_mutex.WaitOne();
            if (dataInfor_List.Count > 0)
            {
                data_List.AddRange(dataInfor_List);
                dataInfor_List.Clear();
            }
            data_mutex.ReleaseMutex();
        }
    }
}
