using System;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BRITEZA.DBY.Entity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRITEZA.DBY.AddIns.Tests
{
    /// <summary>
    /// The tests share one local message file and the static OEM settings, so the assembly
    /// attribute makes them run one at a time.
    /// </summary>
    public class InstantMessageTests : IDisposable
    {
        /// <summary>
        /// Content is HTML escaped inside the XML so it reads back as markup. Table1 carries the
        /// later time and comes first.
        /// </summary>
        const string Table1 = "<Table><F1_B082>Upgrade</F1_B082><F2_B082>&lt;p&gt;Saturday&lt;/p&gt;</F2_B082><Time>2026-12-10 09:30:00</Time></Table>";
        const string Table2 = "<Table><F1_B082>New client</F1_B082><F2_B082>&lt;p&gt;Groups&lt;/p&gt;</F2_B082><Time>2026-12-01 15:10:00</Time></Table>";

        /// <summary>
        /// Builds a message file as the server sends it. Readed is written as lowercase true or
        /// false.
        /// </summary>
        static string Xml(string timeUpdate, bool readed, params string[] tables)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><NewDataSet><TimeUpdate>" + timeUpdate + "</TimeUpdate><Readed>"
                + (readed ? "true" : "false") + "</Readed>" + string.Concat(tables) + "</NewDataSet>";
        }

        /// <summary>
        /// Taken from a fresh list, so the tests use the same path the code reads and writes.
        /// </summary>
        readonly string fileName = new InstantMessageList().FileName;
        readonly SynchronizationContext oldContext = SynchronizationContext.Current;

        public InstantMessageTests()
        {
            // Each test starts without a local file. File.Delete does not throw when the file is
            // absent.
            File.Delete(fileName);
            // the host calls the add-in on its UI thread, so WebClient's events come back through the message loop
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Cleared so that only the ad theory shows an ad strip.
            ProductInfo.GetOEM().InstantmessageAdUrl = null;
        }

        public void Dispose()
        {
            // OpenForms is copied first because disposing a form removes it from that collection
            // during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Dispose();
            }
            SynchronizationContext.SetSynchronizationContext(oldContext);
            File.Delete(fileName);
        }

        InstantMessageList LoadedList(string xml)
        {
            File.WriteAllText(fileName, xml);
            InstantMessageList list = new InstantMessageList();
            list.LoadFromXml();
            return list;
        }

        [Fact]
        public void Start_ShowsTheAlarmWithTheNewestMessage()
        {
            using (MessageServer server = new MessageServer(Xml("2026-12-10 09:30:00", false, Table1, Table2)))
            {
                ProductInfo.GetOEM().InstantMessageUrl = server.Url;
                new InstantMessageThread().LoadInstantMessage();
                // The download completes through the message loop, so the alarm only appears while
                // it is pumped.
                Assert.True(MessageServer.Pump(() => Application.OpenForms.OfType<FrmInstantMessageAlarm>().Any()));
                // The alarm's caption is the newest message's time.
                Assert.Equal("2026-12-10 09:30:00", Application.OpenForms.OfType<FrmInstantMessageAlarm>().Single().Text);
            }
        }

        [Fact]
        public void Start_ServerAnswering404_ShowsNoAlarmAndThrowsNothing()
        {
            using (MessageServer server = new MessageServer(null))
            {
                ProductInfo.GetOEM().InstantMessageUrl = server.Url;
                new InstantMessageThread().LoadInstantMessage();
                // Starting is expected to hit the server twice. The wait ends once both 404
                // answers have been sent.
                Assert.True(MessageServer.Pump(() => server.Requests == 2));
                // Pump a little longer so any late handler could still open an alarm before the
                // check.
                MessageServer.Pump(() => false, 500);
                Assert.Empty(Application.OpenForms.OfType<FrmInstantMessageAlarm>());
                // A 404 must not leave a local file behind.
                Assert.False(File.Exists(fileName));
            }
        }

        [Fact]
        public void Check_WithoutLocalFile_DownloadsItThenCallsFinal()
        {
            string serverXml = Xml("2026-12-10 09:30:00", false, Table1);
            using (MessageServer server = new MessageServer(serverXml))
            {
                ProductInfo.GetOEM().InstantMessageUrl = server.Url;
                InstantMessageList list = new InstantMessageList();
                string finalFile = null;
                bool completed = false;
                list.MessagesDownloadCompleted += (sender, e) => completed = true;
                list.Check(file => finalFile = file);
                Assert.True(MessageServer.Pump(() => completed));
                Assert.Equal(fileName, finalFile);
                Assert.Equal(serverXml, File.ReadAllText(fileName));
            }
        }

        /// <summary>
        /// UpdateTime is yyyyMMddHHmmss as a number, for example 2026-12-11 08:00:00 gives
        /// 20261211080000. An older local file yields the server's two messages. A newer one, or a
        /// server time that is unreadable ("soon") or breaks the XML ("&lt;"), keeps the local
        /// single message.
        /// </summary>
        [Theory]
        [InlineData("2026-12-01 08:00:00", "2026-12-10 09:30:00", 20261210093000L, 2)]
        [InlineData("2026-12-11 08:00:00", "2026-12-10 09:30:00", 20261211080000L, 1)]
        [InlineData("2026-12-11 08:00:00", "soon", 20261211080000L, 1)]
        [InlineData("2026-12-11 08:00:00", "<", 20261211080000L, 1)]
        public void LoadInstantMessages_KeepsTheNewerOfLocalAndServerFile(string local, string served, long expected, int messages)
        {
            using (MessageServer server = new MessageServer(Xml(served, false, Table1, Table2)))
            {
                ProductInfo.GetOEM().InstantMessageUrl = server.Url;
                File.WriteAllText(fileName, Xml(local, true, Table2));
                InstantMessageList list = new InstantMessageList();
                list.LoadInstantMessages();
                // UpdateTime stays 0 until a file has been loaded.
                Assert.True(MessageServer.Pump(() => list.UpdateTime != 0));
                Assert.Equal(expected, list.UpdateTime);
                Assert.Equal(messages, list.InstantMessages.Count);
            }
        }

        [Fact]
        public void LoadInstantMessages_WithoutLocalFileAndAServerFileThatIsNotXml_StillRaisesMessagesDownloadCompleted()
        {
            // The unclosed elements make this body invalid XML.
            using (MessageServer server = new MessageServer("<NewDataSet><Table>"))
            {
                ProductInfo.GetOEM().InstantMessageUrl = server.Url;
                InstantMessageList list = new InstantMessageList();
                bool completed = false;
                list.MessagesDownloadCompleted += (sender, e) => completed = true;
                list.LoadInstantMessages();
                Assert.True(MessageServer.Pump(() => completed && server.Requests == 2));
                // let the second download's handler run before the test ends
                MessageServer.Pump(() => false, 500);
            }
        }

        [Fact]
        public void LoadFromXml_UnreadFile_ReadsTheMessagesAndRaisesCanShow()
        {
            File.WriteAllText(fileName, Xml("2026-12-10 09:30:00", false, Table1, Table2));
            InstantMessageList list = new InstantMessageList();
            int raised = 0;
            list.InstantMessageCanShow += (sender, e) => raised++;
            list.LoadFromXml();

            // An unread file raises InstantMessageCanShow exactly once.
            Assert.Equal(1, raised);
            Assert.True(list.CanShow);
            Assert.False(list.Readed);
            Assert.Equal(20261210093000L, list.UpdateTime);
            Assert.Equal(2, list.InstantMessages.Count);
            InstantMessage first = list.InstantMessages[0];
            Assert.Equal("Upgrade", first.Title);
            Assert.Equal("<p>Saturday</p>", first.Content);
            // Date is yyyyMMdd as an int, for example 20261210.
            Assert.Equal(20261210, first.Date);
            Assert.Equal("2026-12-10 09:30:00", first.DateAndTime);
            Assert.Equal(20261201, list.InstantMessages[1].Date);
        }

        [Fact]
        public void LoadFromXml_ReadFileWithATableWithoutTimeOrContent_RaisesNothingAndLeavesThoseFieldsEmpty()
        {
            // This table has neither F2_B082 nor Time.
            File.WriteAllText(fileName, Xml("2026-12-10 09:30:00", true, "<Table><F1_B082>Bare</F1_B082></Table>"));
            InstantMessageList list = new InstantMessageList();
            list.InstantMessageCanShow += (sender, e) => Assert.Fail("raised for a read file");
            list.LoadFromXml();

            Assert.True(list.Readed);
            Assert.False(list.CanShow);
            InstantMessage message = list.InstantMessages.Single();
            Assert.Equal("Bare", message.Title);
            Assert.Null(message.Content);
            Assert.Equal(0, message.Date);
            Assert.Null(message.DateAndTime);
        }

        [Fact]
        public void SetReaded_MarksTheLocalFileRead()
        {
            LoadedList(Xml("2026-12-10 09:30:00", false, Table1)).SetReaded();
            // A second list rereads the file, so the flag must have been written to disk.
            InstantMessageList reread = new InstantMessageList();
            reread.LoadFromXml();
            Assert.True(reread.Readed);
        }

        [Fact]
        public void Alarm_ShowsTheNewestMessageAtTheBottomRightAndMarksItReadOnceFadedIn()
        {
            InstantMessageList list = LoadedList(Xml("2026-12-10 09:30:00", false, Table1, Table2));
            FrmInstantMessageAlarm alarm = new FrmInstantMessageAlarm(list);
            Rectangle area = Screen.AllScreens[0].WorkingArea;

            Assert.Equal("2026-12-10 09:30:00", alarm.Text);
            // The alarm sits 2 pixels in from the right edge of the first screen's working area.
            Assert.Equal(area.Width - alarm.Width - 2, alarm.Left);
            Assert.True(alarm.Visible);
            // The file is only marked read after the fade-in, so pump until it changes.
            Assert.True(MessageServer.Pump(() => File.ReadAllText(fileName).Contains("<Readed>true</Readed>")));
        }

        [Theory]
        [InlineData("http://127.0.0.1:1/ad.html", true)]
        [InlineData("", false)]
        public void MessageWindow_ShowsTheSelectedMessageAndTheAdStripOnlyWithAnAdUrl(string adUrl, bool adShown)
        {
            ProductInfo.GetOEM().InstantmessageAdUrl = adUrl;
            InstantMessageList list = LoadedList(Xml("2026-12-10 09:30:00", false, Table1, Table2));
            FrmInstantMessage window = new FrmInstantMessage(list);
            window.Show();
            MessageServer.Pump(() => false, 200);

            Assert.Equal(1.0, window.Opacity);
            Assert.Equal("Upgrade", window.InfoTitle);
            Assert.Equal("2026-12-10 09:30:00", window.InfoTime);
            Assert.Equal(adShown, window.Controls.Find("panelAd", true).Single().Visible);

            DataGridView grid = (DataGridView)window.Controls.Find("dataGridView1", true).Single();
            // Selecting another row switches the info panel to that message.
            grid.CurrentCell = grid.Rows[1].Cells[0];
            Assert.Equal("New client", window.InfoTitle);
            Assert.Equal("2026-12-01 15:10:00", window.InfoTime);
        }
    }
}
