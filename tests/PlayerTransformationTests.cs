/*
 * Runs PlayerTransformation end to end with the java found on PATH and the
 * playerSWFTransformation.jar found by climbing from the build output folder. Each test gets its
 * own temporary folder: Write puts inputs there, and Run writes the map XML beside the raw player
 * file before calling the console or socket approach. Dispose removes the folder afterwards. The
 * tests check the returned status text, the output file contents, the messages of thrown
 * ArgumentExceptions and, through RecordingFactory, the command line handed to java.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Elnerex.Services.Transformation.Tests
{
    /// <summary>
    /// Runs both approaches with the machine's java and the stand-in tool built by the README's command.
    /// </summary>
    public class PlayerTransformationTests : IDisposable
    {
        /// <summary>
        /// The text both approaches return on success.
        /// </summary>
        private const string COMPLETED = "Player SWF Transformation Completed";
        /// <summary>
        /// HoldsMap looks for this exact text in the output SWF, so the export must carry the map
        /// XML byte for byte.
        /// </summary>
        private const string MAP = "<map><topic text=\"Hello\"/></map>";

        // FWS, version 10, stage 11000 x 8000 twips (550 x 400 points), one frame: ShowFrame, End.
        private static readonly byte[] PLAYER =
        {
            0x46, 0x57, 0x53, 0x0A, 0x19, 0x00, 0x00, 0x00, 0x78, 0x00, 0x05, 0x5F, 0x00,
            0x00, 0x0F, 0xA0, 0x00, 0x00, 0x18, 0x01, 0x00, 0x40, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Resolved once per test class; FindJar checks each parent folder in turn until the jar
        /// exists there.
        /// </summary>
        private static readonly string JAR = FindJar(AppContext.BaseDirectory);
        /// <summary>
        /// Takes the first PATH folder holding a file named exactly java, with no extension; First
        /// throws when no folder does.
        /// </summary>
        private static readonly string JAVA = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)
            .Select(folder => Path.Combine(folder, "java")).First(File.Exists);

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh folder.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("playertransformation").FullName;
        private readonly PlayerTransformation _transformation =
            new PlayerTransformation(new JavaExecutableFactoryConcrete());

        public void Dispose()
        {
            // The recursive delete also removes outputs and any files a test left behind.
            Directory.Delete(_dir, true);
        }

        private static string FindJar(string folder)
        {
            string jar = Path.Combine(folder, "stubs", "player", "playerSWFTransformation.jar");
            // TrimEnd drops the trailing separator that AppContext.BaseDirectory carries; without
            // it GetDirectoryName returns the same folder and the search never climbs.
            return File.Exists(jar) ? jar : FindJar(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));
        }

        /// <summary>
        /// Overwrites any file of the same name in the test folder.
        /// </summary>
        private string Write(string name, byte[] bytes)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private string Run(PlayerTransformation transformation, bool socket, string raw, string output, bool pdf,
            string jar = null)
        {
            // The XML takes the raw file's name with .dmap, so 地图.swf gives 地图.dmap, which the CJK
            // test expects in its listing.
            string xml = Path.ChangeExtension(raw, ".dmap");
            File.WriteAllText(xml, MAP);
            if (!socket)
            {
                return transformation.PlayerTransformationConsole(raw, xml, output, pdf,
                    CultureInfo.InvariantCulture.Name, JAVA, jar ?? JAR);
            }
            // Binding port 0 lets the system pick a free loopback port; stopping the probe frees
            // it for the library to listen on.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return transformation.PlayerTransformationSocket(raw, xml, output, pdf,
                CultureInfo.InvariantCulture.Name, port, JAVA, jar ?? JAR);
        }

        private static bool HoldsMap(string swf)
        {
            // Decodes the whole file as UTF-8, so it only matches map text stored uncompressed in
            // the SWF.
            return Encoding.UTF8.GetString(File.ReadAllBytes(swf)).Contains(MAP);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExportsSwf(bool socket)
        {
            string output = Path.Combine(_dir, "out.swf");

            Assert.Equal(COMPLETED, Run(_transformation, socket, Write("player.swf", PLAYER), output, false));
            Assert.True(HoldsMap(output));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExportsPdfBesideTheRequestedName(bool socket)
        {
            // A folder named like a PDF must not change: only the extension gives the SWF's name.
            string output = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "a.pdf")).FullName, "map.pdf");

            Assert.Equal(COMPLETED, Run(_transformation, socket, Write("player.swf", PLAYER), output, true));
            // 550 x 400 is PLAYER's 11000 x 8000 twip stage divided by 20 in the PDF converter.
            Assert.Contains("/MediaBox [0 0 550 400]", File.ReadAllText(output));
            // No intermediate SWF may remain beside the requested PDF.
            Assert.False(File.Exists(Path.ChangeExtension(output, ".swf")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PassesCjkFileNamesThroughTemporaryNames(bool socket)
        {
            RecordingFactory factory = new RecordingFactory();
            string output = Path.Combine(_dir, "输出.swf");

            // The recording factory still runs java, so the output check below stays meaningful.
            Run(new PlayerTransformation(factory), socket, Write("地图.swf", PLAYER), output, false);

            // Splitting on temp_ yields one more piece than there are occurrences, so this asserts
            // exactly three.
            Assert.Equal(3, factory.Arguments.Split("temp_").Length - 1);
            // CJK ideographs fall under OtherLetter, so none may reach java's command line.
            Assert.DoesNotContain(factory.Arguments, letter => char.GetUnicodeCategory(letter) == UnicodeCategory.OtherLetter);
            // Only these three files may remain, in ordinal order: the temporary copies are gone
            // and the output carries its requested name.
            Assert.Equal(new[] { "地图.dmap", "地图.swf", "输出.swf" },
                Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            Assert.True(HoldsMap(output));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FailsWhenTheToolReportsAnythingButSuccess(bool socket)
        {
            string output = Path.Combine(_dir, "out.swf");

            // Plain text is not a SWF, so the tool reports something other than success.
            ArgumentException refused = Assert.Throws<ArgumentException>(() =>
                Run(_transformation, socket, Write("player.swf", Encoding.ASCII.GetBytes("not a movie")), output, false));
            Assert.Equal("Error while exporting. Please try again.", refused.Message);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public async Task FailsWhenTheToolNeverConnectsBack()
        {
            // java refuses a jar that is not one and exits without reporting on the socket.
            string jar = Write("tool.jar", Encoding.ASCII.GetBytes("not a jar"));
            // Run on a task so that WaitAsync can bound the wait; if the export hangs, a
            // TimeoutException fails the test instead of blocking it.
            Task<string> export = Task.Run(() =>
                Run(_transformation, true, Write("地图.swf", PLAYER), Path.Combine(_dir, "out.swf"), false, jar));

            ArgumentException refused =
                await Assert.ThrowsAsync<ArgumentException>(() => export.WaitAsync(TimeSpan.FromMinutes(2)));
            Assert.Equal("Error while exporting. Please try again.", refused.Message);
            // The temporary copies must be removed on this failure path too.
            Assert.Empty(Directory.GetFiles(_dir, "temp_*"));
        }

        [Theory]
        [InlineData("raw", false, "out.swf", "MindManager player file not present at the specified location.")]
        [InlineData("xml", false, "out.swf", "Input mmap/dmap XML file not present at the specified location.")]
        [InlineData("java", false, "out.swf", "Java executable not present at the specified location.")]
        [InlineData("jar", false, "out.swf", "Player transformation Java service API not present at the specified location.")]
        [InlineData("", true, "out.swf", "The output file should be a PDF file.")]
        [InlineData("", false, "out.pdf", "The output file should be a SWF file")]
        public void RefusesBadInput(string missing, bool pdf, string output, string message)
        {
            // Never created, so it stands for whichever input the case reports as missing.
            string absent = Path.Combine(_dir, "absent");

            // Each case breaks one input only, so the message shows which check refused it.
            ArgumentException refused = Assert.Throws<ArgumentException>(() => _transformation.PlayerTransformationConsole(
                missing == "raw" ? absent : Write("player.swf", PLAYER),
                missing == "xml" ? absent : Write("map.dmap", Encoding.UTF8.GetBytes(MAP)),
                Path.Combine(_dir, output), pdf, "", missing == "java" ? absent : JAVA, missing == "jar" ? absent : JAR));
            Assert.Equal(message, refused.Message);
        }

        [Fact]
        public void RefusesPortZero()
        {
            ArgumentException refused = Assert.Throws<ArgumentException>(() => _transformation.PlayerTransformationSocket(
                Write("player.swf", PLAYER), Write("map.dmap", Encoding.UTF8.GetBytes(MAP)),
                Path.Combine(_dir, "out.swf"), false, "", 0, JAVA, JAR));
            // The port is checked before anything is started.
            Assert.Equal("Socket Port Number should be greater than 0", refused.Message);
        }

        /// <summary>
        /// Keeps the command line the library built, then runs it as the library's own executable does.
        /// </summary>
        private class RecordingFactory : IJavaExecutableFactory, IJavaExecutable
        {
            /// <summary>
            /// Overwritten on each Start call, so it holds the last command line.
            /// </summary>
            public string Arguments;

            public IJavaExecutable Factory()
            {
                // Returning itself routes every Start through this class.
                return this;
            }

            public string Start(ProcessStartInfo pInfo, bool isSocketConnection)
            {
                Arguments = pInfo.Arguments;
                // Hands on to the library's own executable so the export really happens.
                return new JavaExecutableConcrete().Start(pInfo, isSocketConnection);
            }
        }
    }
}
