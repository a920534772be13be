/*
 * Keeps named values of four kinds (bool, int, double, short byte array) in a table shared by
 * several threads, and turns each entry into a fixed 46-byte wire entry and back. ParameterObject
 * does the encoding. NamedParameters holds the objects in insertion order under one lock, marks an
 * entry changed when a write brings a different value, and keeps a previous value for IsNewData. A
 * datagram is a run of entries written in table order and ended by a zero name byte or the
 * buffer's end. Writers wait while IsOkToCollect(false) is in force and resume on
 * IsOkToCollect(true).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace NamedParametersManager
{
    /// <summary>
    /// Selects which counter IncrementCounter raises.
    /// </summary>
    public enum CounterType { COUNTER_RECV, COUNTER_SEND };

    /*=================================================*/
    /// <summary>
    /// One named parameter and its wire form. Every entry is Length() bytes: the name in NameSize
    /// ASCII bytes padded with zeros, the value kind (a TypeCode), the changed flag, then the
    /// value. A value is a bool, an int, a double or a byte array; a byte array is written as its
    /// length byte and its bytes.
    /// </summary>
    public class ParameterObject
    {
        /// <summary>
        /// SetValue refuses longer names. A 32-character name has no zero padding, which still
        /// reads back because the reader takes exactly 32 bytes.
        /// </summary>
        public const int NameSize = 32;
        /// <summary>
        /// Twelve bytes hold a double (8) or a byte array of up to 11 bytes plus its length byte.
        /// </summary>
        public const int ValueSize = 12;

        public string paramName = "";
        public object value = null;
        /// <summary>
        /// Null until UpdatePreviousParameter first runs, so IsNewData is true for any set value
        /// before then.
        /// </summary>
        public object prevValue = null;
        /// <summary>
        /// Set by SetValue on a real change, copied by SetParameterObject and read from the flag
        /// byte on the wire. It is cleared through SetParameterHasChanged or by reading an entry
        /// whose flag byte is 0.
        /// </summary>
        public bool hasChanged = false;
        /// <summary>
        /// The counters change only through IncrementCounter and are not written to the wire.
        /// </summary>
        public int recvCount = 0;
        public int sendCount = 0;

        public byte[] baValue
        {
            // Null for a bool, int or double, which is how callers tell a byte array apart.
            get { return value as byte[]; }
        }

        /*=================================================*/
        public int Length()
        {
            // The same for every kind: 32 + 2 + 12 = 46. A bool leaves 11 value bytes at zero.
            return NameSize + 2 + ValueSize;
        }

        /*=================================================*/
        public int ParameterToBuffer(byte[] buff, int index)
        {
            // Zeroes the whole slot so the name padding and unused value bytes are 0. The reader
            // trims that padding and treats a leading zero as the end.
            Array.Clear(buff, index, Length());
            Encoding.ASCII.GetBytes(paramName, 0, paramName.Length, buff, index);
            // value must be set, since GetType on null throws NullReferenceException.
            TypeCode kind = Type.GetTypeCode(value.GetType());
            buff[index + NameSize] = (byte)kind;
            buff[index + NameSize + 1] = (byte)(hasChanged ? 1 : 0);

            byte[] bytes;
            switch (kind)
            {
                case TypeCode.Boolean: bytes = BitConverter.GetBytes((bool)value); break;
                case TypeCode.Int32: bytes = BitConverter.GetBytes((int)value); break;
                case TypeCode.Double: bytes = BitConverter.GetBytes((double)value); break;
                // Any other kind is written as a byte array, its length byte first: { 9, 8 }
                // becomes 02 09 08 at offset 34.
                default: bytes = new byte[] { (byte)baValue.Length }.Concat(baValue).ToArray(); break;
            }
            bytes.CopyTo(buff, index + NameSize + 2);
            // The caller adds the returned 46 to its index to place the next entry.
            return Length();
        }

        /*=================================================*/
        public int BufferToParameter(byte[] buff, int index, out bool moreBuff)
        {
            // The end marker is an entry with an empty name, or no room left for a whole entry.
            moreBuff = index + Length() <= buff.Length && buff[index] != 0;
            // Returning 0 leaves the caller's index where it is. For three entries, a 4096-byte
            // buffer stops on the zero at 138, and a 138-byte buffer stops because 138 + 46
            // exceeds 138.
            if (!moreBuff)
                return 0;

            // Reads the full 32-byte name field and drops its zero padding.
            paramName = Encoding.ASCII.GetString(buff, index, NameSize).TrimEnd('\0');
            hasChanged = buff[index + NameSize + 1] != 0;
            int at = index + NameSize + 2;
            switch ((TypeCode)buff[index + NameSize])
            {
                case TypeCode.Boolean: value = BitConverter.ToBoolean(buff, at); break;
                case TypeCode.Int32: value = BitConverter.ToInt32(buff, at); break;
                case TypeCode.Double: value = BitConverter.ToDouble(buff, at); break;
                // The length byte at offset 34 says how many bytes follow: 02 09 08 reads back as
                // { 9, 8 }.
                default: value = buff.Skip(at + 1).Take(buff[at]).ToArray(); break;
            }
            return Length();
        }
    }

    /*=================================================*/
    /// <summary>
    /// The caller's table of parameters by name, kept in the order they were added. Every call
    /// locks the table, so the receive, send, keep-alive and caller's threads can share it.
    /// Writers wait while IsOkToCollect(false) holds them.
    /// </summary>
    public class NamedParameters
    {
        /// <summary>
        /// Insertion order sets both the walk order and the wire order. Names stay unique because
        /// SetValue adds only when Find misses, and nothing is ever removed.
        /// </summary>
        private List<ParameterObject> parameters = new List<ParameterObject>();
        /// <summary>
        /// Guarded by the lock on parameters. While it is false, writers wait in BeginCollect.
        /// </summary>
        private bool okToCollect = true;
        /// <summary>
        /// Volatile because IsCollecting reads it without taking the lock.
        /// </summary>
        private volatile bool collecting = false;

        /*=================================================*/
        private ParameterObject Find(string name)
        {
            // A linear, case-sensitive search by exact name. It gives null when the name is
            // missing.
            return parameters.Find(p => p.paramName == name);
        }

        /*=================================================*/
        private static bool SameValue(object a, object b)
        {
            // Byte arrays compare by content, so setting equal bytes again is not a change.
            // Everything else uses object.Equals, so boxed int 1 equals 1 but not double 1.0.
            return a is byte[] && b is byte[] ? ((byte[])a).SequenceEqual((byte[])b) : Equals(a, b);
        }

        /*=================================================*/
        private void BeginCollect()
        {
            // Must run with the lock held. Monitor.Wait releases the lock so IsOkToCollect can
            // take it, and takes it back before returning. The loop rechecks the flag after every
            // pulse.
            while (!okToCollect)
                Monitor.Wait(parameters);
            collecting = true;
        }

        /*=================================================*/
        public void SetValue<T>(string name, T value)
        {
            // The table keeps its own copy, so later changes to the caller's array do not reach
            // it.
            object newValue = value;
            byte[] array = newValue as byte[];
            if (array != null)
                newValue = array.Clone();
            // Checked before locking, so an oversized name, or an array of 12 or more bytes,
            // throws and stores nothing.
            if (name.Length > ParameterObject.NameSize || (array != null && array.Length >= ParameterObject.ValueSize))
                throw new ArgumentException("Parameter " + name + " does not fit in one entry.");

            lock (parameters)
            {
                BeginCollect();
                ParameterObject param = Find(name);
                if (param == null)
                {
                    param = new ParameterObject();
                    param.paramName = name;
                    parameters.Add(param);
                }
                // An equal value leaves hasChanged alone, so a flag already cleared stays cleared.
                if (!SameValue(param.value, newValue))
                {
                    param.value = newValue;
                    param.hasChanged = true;
                }
                collecting = false;
            }
        }

        /*=================================================*/
        public T GetValue<T>(string name)
        {
            lock (parameters)
            {
                ParameterObject param = Find(name);
                // A missing name gives default(T): 0, false or null. Otherwise the cast unboxes,
                // so T must match the stored kind or InvalidCastException follows. Arrays come
                // back as the stored instance.
                return param == null ? default(T) : (T)param.value;
            }
        }

        /*=================================================*/
        public void GetParameterObject(string name, ref ParameterObject param)
        {
            lock (parameters)
            {
                // Hands back the stored object itself. The caller's reference is left unchanged
                // when the name is missing.
                param = Find(name) ?? param;
            }
        }

        /*=================================================*/
        public bool SetParameterObject(ParameterObject param)
        {
            lock (parameters)
            {
                // Only names already in the table are updated; an unknown name returns false and
                // adds nothing. Only the value and the flag are copied, with the value reference
                // stored as given. Counters and prevValue stay as they were.
                ParameterObject stored = Find(param.paramName);
                if (stored == null)
                    return false;

                BeginCollect();
                stored.value = param.value;
                stored.hasChanged = param.hasChanged;
                collecting = false;
                return true;
            }
        }

        /*=================================================*/
        public void IncrementCounter(string name, CounterType type)
        {
            lock (parameters)
            {
                ParameterObject param = Find(name);
                // The name must exist; otherwise Find gives null and the increment throws
                // NullReferenceException.
                if (type == CounterType.COUNTER_RECV)
                    param.recvCount++;
                else
                    param.sendCount++;
            }
        }

        /*=================================================*/
        public bool GetFirstParameterObject(ref ParameterObject param)
        {
            lock (parameters)
            {
                // For an empty table the method returns false and leaves param untouched.
                if (parameters.Count == 0)
                    return false;
                param = parameters[0];
                return true;
            }
        }

        /*=================================================*/
        public bool GetNextParameterObject(ref ParameterObject param)
        {
            // The position is found by name on every call, so the walk follows the stored objects.
            // Reaching the last entry ends it with false.
            string name = param.paramName;
            lock (parameters)
            {
                int next = parameters.FindIndex(p => p.paramName == name) + 1;
                if (next >= parameters.Count)
                    return false;
                param = parameters[next];
                return true;
            }
        }

        /*=================================================*/
        public bool IsNewData(string name)
        {
            lock (parameters)
            {
                ParameterObject param = Find(name);
                // Uses the same comparison as SetValue, so an array with equal content is not new
                // data.
                return !SameValue(param.value, param.prevValue);
            }
        }

        /*=================================================*/
        public void UpdatePreviousParameter(string name)
        {
            lock (parameters)
            {
                ParameterObject param = Find(name);
                // Stores a reference. This stays a snapshot because SetValue replaces the value
                // with a fresh clone instead of changing the array in place.
                param.prevValue = param.value;
            }
        }

        /*=================================================*/
        public bool GetParameterHasChanged(string name)
        {
            lock (parameters)
            {
                // A missing name throws NullReferenceException here and in SetParameterHasChanged.
                return Find(name).hasChanged;
            }
        }

        /*=================================================*/
        public void SetParameterHasChanged(string name, bool hasChanged)
        {
            lock (parameters)
            {
                Find(name).hasChanged = hasChanged;
            }
        }

        /*=================================================*/
        public void IsOkToCollect(bool ok)
        {
            lock (parameters)
            {
                okToCollect = ok;
                // Wakes every writer waiting in BeginCollect. Each one rechecks the flag, so after
                // a change to false they wait again.
                Monitor.PulseAll(parameters);
            }
        }

        /*=================================================*/
        public bool IsCollecting()
        {
            // True only while a writer is inside SetValue or SetParameterObject, past
            // BeginCollect.
            return collecting;
        }
    }
}
