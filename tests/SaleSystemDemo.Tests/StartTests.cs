/*
 * Checks how the program starts: the state of the form when it first opens, and Program.Main's
 * "--snapshot" mode, which saves a named tab page to a PNG file and returns an exit code.
 */
using System.IO;
using Xunit;

namespace SaleSystemDemo.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartOpensOperationsWithDefaultDestinationAndRegisteredEvents()
        {
            using (FormDriver driver = new FormDriver())
            {
                // The Operations tab is the one selected on start.
                Assert.Equal("Operations", driver.Find<System.Windows.Forms.TabControl>(tabs => true).SelectedTab.Text);
                Assert.Equal("Destination: SDK Default", driver.LabelStartingWith("Destination: "));
                Assert.Equal("Event: Registered", driver.LabelStartingWith("Event: "));
            }
        }

        [Fact]
        public void SnapshotSavesEachPageAsPngAndFailsWithExitCodeOne()
        {
            // A unique temporary directory per run; the finally block deletes it even when an
            // assertion fails.
            string directory = Path.Combine(Path.GetTempPath(), "snapshot-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                foreach (string page in new[] { "Operations", "Discovery & Settings" })
                {
                    string file = Path.Combine(directory, page.Replace(' ', '_') + ".png");
                    Assert.Equal(0, Program.Main(new[] { "--snapshot", page, file }));
                    byte[] header = new byte[4];
                    using (FileStream stream = File.OpenRead(file))
                    {
                        stream.Read(header, 0, 4);
                    }

                    // The first four bytes of every PNG file are 0x89 followed by "PNG".
                    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, header);
                }

                // A path inside a directory that doesn't exist can't be written, and Main returns
                // 1.
                Assert.Equal(1, Program.Main(new[] { "--snapshot", "Operations", Path.Combine(directory, "missing", "op.png") }));
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }
    }
}
