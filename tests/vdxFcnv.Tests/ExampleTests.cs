using System;
using System.IO;
using VectorDraw.Professional.vdObjects;
using Xunit;

namespace vdxFcnv.Tests
{
    /// <summary>The example, vdxConvert INPUT OUTPUT, as a user runs it.</summary>
    public class ExampleTests
    {
        public static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, vdxConvert.Program.Main(args));
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public static int EntitiesIn(Workspace ws, string file)
        {
            vdDocument document = ws.NewDocument();
            Assert.True(document.Open(file));
            return document.Model.Entities.Count;
        }

        [Fact]
        public void Example_turns_an_obj_into_obj_and_dxf_that_read_back()
        {
            using (Workspace ws = new Workspace())
            {
                string obj = ws.Write("in.obj", "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\ng a\nf 1 2 3\ng b\nf 1 2 3 4\n");

                Assert.Contains("in.obj: 2 entities", Run(obj, ws.PathOf("out.obj")));
                Assert.Contains("in.obj: 2 entities", Run(obj, ws.PathOf("out.dxf")));

                Assert.Equal(2, EntitiesIn(ws, ws.PathOf("out.obj")));
                Assert.Equal(2, EntitiesIn(ws, ws.PathOf("out.dxf")));
            }
        }
    }
}
