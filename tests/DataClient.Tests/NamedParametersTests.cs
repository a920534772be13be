/*
 * Checks the wire format, the table's walk order and change tracking, and the IsOkToCollect gate,
 * all without a network. Each test builds its own table or objects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NamedParametersManager;
using Xunit;

namespace DataClient.Tests
{
    public class NamedParametersTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(-7)]
        [InlineData(2.5)]
        [InlineData(new byte[] { 1, 2, 3 })]
        public void EachValueKindSurvivesTheWire(object value)
        {
            ParameterObject sent = new ParameterObject();
            sent.paramName = "Value";
            sent.value = value;
            sent.hasChanged = true;
            byte[] buff = new byte[100];
            // Starting at offset 3 shows the index is honoured. Each entry takes 46 bytes, 32 + 2
            // + 12.
            Assert.Equal(46, sent.ParameterToBuffer(buff, 3));

            ParameterObject read = new ParameterObject();
            bool moreBuff;
            Assert.Equal(46, read.BufferToParameter(buff, 3, out moreBuff));
            Assert.True(moreBuff);
            Assert.Equal("Value", read.paramName);
            Assert.Equal(value, read.value);
            Assert.True(read.hasChanged);
        }

        [Fact]
        public void ADatagramReadsBackInOrderToItsEnd()
        {
            NamedParameters table = new NamedParameters();
            table.SetValue("KeepAlive", true);
            table.SetValue("Count", 4);
            table.SetValue("InitialValues", true);
            byte[] full = new byte[4096];
            int length = 0;
            ParameterObject param = null;
            // Writes the entries in insertion order: three entries take 3 × 46 = 138 bytes.
            for (bool more = table.GetFirstParameterObject(ref param); more; more = table.GetNextParameterObject(ref param))
                length += param.ParameterToBuffer(full, length);

            // The end is the zero tail, or a buffer with no room left for another entry.
            foreach (byte[] buff in new[] { full, full.Take(length).ToArray() })
            {
                List<string> names = new List<string>();
                bool moreBuff = true;
                // The loop ends when BufferToParameter reports no more data. The full buffer stops
                // on the zero at 138; the trimmed copy stops because 138 + 46 exceeds its length.
                for (int index = 0; moreBuff; )
                {
                    ParameterObject read = new ParameterObject();
                    index += read.BufferToParameter(buff, index, out moreBuff);
                    if (moreBuff)
                        names.Add(read.paramName);
                }
                Assert.Equal(new[] { "KeepAlive", "Count", "InitialValues" }, names);
            }
        }

        [Fact]
        public void SetParameterObjectRefusesANameTheTableLacks()
        {
            NamedParameters table = new NamedParameters();
            table.SetValue("Count", 0);
            ParameterObject known = new ParameterObject();
            known.paramName = "Count";
            known.value = 5;
            ParameterObject unknown = new ParameterObject();
            unknown.paramName = "Other";
            unknown.value = 6;

            Assert.True(table.SetParameterObject(known));
            Assert.False(table.SetParameterObject(unknown));
            Assert.Equal(5, table.GetValue<int>("Count"));
            ParameterObject param = null;
            table.GetFirstParameterObject(ref param);
            // The rejected name was not added, so the walk ends after the one existing entry.
            Assert.False(table.GetNextParameterObject(ref param));
        }

        [Fact]
        public void IsNewDataTurnsFalseAfterUpdatePreviousParameterAndTrueOnANewValue()
        {
            NamedParameters table = new NamedParameters();
            table.SetValue("Bytes", new byte[] { 1 });
            // prevValue is still null, so any value counts as new.
            Assert.True(table.IsNewData("Bytes"));
            table.UpdatePreviousParameter("Bytes");
            table.SetParameterHasChanged("Bytes", false);
            Assert.False(table.IsNewData("Bytes"));

            // A new array with the same content is not a change, so neither check below flips.
            table.SetValue("Bytes", new byte[] { 1 });
            Assert.False(table.IsNewData("Bytes"));
            Assert.False(table.GetParameterHasChanged("Bytes"));

            table.SetValue("Bytes", new byte[] { 2 });
            Assert.True(table.IsNewData("Bytes"));
            Assert.True(table.GetParameterHasChanged("Bytes"));
        }

        [Fact]
        public void IsOkToCollectHoldsWritersUntilReleased()
        {
            NamedParameters table = new NamedParameters();
            table.SetValue("Count", 0);
            table.IsOkToCollect(false);
            Thread writer = new Thread(() => table.SetValue("Count", 1));
            writer.Start();
            // The writer is still waiting after 200 ms. GetValue can read meanwhile because
            // Monitor.Wait released the lock and readers never call BeginCollect.
            Assert.False(writer.Join(200));
            Assert.Equal(0, table.GetValue<int>("Count"));

            // Releasing the gate lets the held writer finish and store 1.
            table.IsOkToCollect(true);
            Assert.True(writer.Join(5000));
            Assert.Equal(1, table.GetValue<int>("Count"));
        }
    }
}
