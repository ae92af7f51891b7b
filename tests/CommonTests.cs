using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using TalreTec.CodeEnchanter.Common;
using Xunit;

namespace TalreTec.CodeEnchanter.Tests
{
    public class CommonTests
    {
        [Fact]
        public void IOICarriesALongMultiLineMessageInChunksAndHandsLogLinesToELogger()
        {
            IntPtr bufferIn = Marshal.AllocHGlobal(IOI.PtrSize), bufferOut = Marshal.AllocHGlobal(IOI.PtrSize);
            Marshal.WriteByte(bufferIn, 0, 0);
            Marshal.WriteByte(bufferOut, 0, 0);
            IOI.Initialize(bufferIn, bufferOut); // the executable's side
            var text = string.Join(Environment.NewLine, Enumerable.Range(0, 300).Select(i => "line " + i));
            var executable = new Thread(() =>
            {
                IOI.Write(CommonStrings.LogStart);
                IOI.Write(((int)ELogger.Level.Warning).ToString());
                IOI.Write("logged over IOI");
                IOI.Write(text);
            });
            executable.Start();
            var received = IOI.Read(new MYReader(bufferOut), new MYWriter(bufferIn));
            executable.Join();
            Marshal.FreeHGlobal(bufferIn);
            Marshal.FreeHGlobal(bufferOut);

            Assert.True(text.Length > 1024);
            Assert.Equal(text, received);
            Assert.Contains("logged over IOI", TestSupport.Logs);

            // A peer that exits before the end marker ends the read with what came, instead of hanging it.
            string cut = null;
            var host = new Thread(() => cut = IOI.Read(new StringReader("cut short"), TextWriter.Null)) { IsBackground = true };
            host.Start();
            Assert.True(host.Join(10000));
            Assert.Equal("cut short", cut);
        }

        [Fact]
        public void MySolutionCountsOnlyDocumentsAndEnchantersThatAreSelected()
        {
            MyDocument Document(int count) => new MyDocument { Enchanters = { new MyEnchanter { Name = "Auto Input Manager", Count = count } } };
            var solution = new MySolution { Projects = { new MyProject { Documents = { Document(0), Document(-1) } }, new MyProject { Documents = { Document(3), new MyDocument() } } } };
            var enchanters = new List<MyEnchanter> { new MyEnchanter { Name = "Auto Input Manager" }, new MyEnchanter { Name = "Other" } };

            Assert.Equal(4, solution.GetDocumentCount());
            Assert.Equal(2, solution.GetSelectedDocumentCount());
            Assert.Equal(1, solution.GetSelectedEnchanterCount(enchanters));
        }
    }
}
