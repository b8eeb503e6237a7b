using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace LFPUpdate.Tests
{
	// Each test runs in a temporary current directory, with the printer stand-in of
	// stubs/EPComDll.c set through EPCOM_DEVICE_ID and EPCOM_OUTPUT, and with controls checked
	// for calls from other threads, as .NET does under a debugger.
	public class LFPUpdateTests : IDisposable
	{
		private readonly string oldDirectory = Environment.CurrentDirectory;
		/// <summary>
		/// Xunit builds a new instance for each test, so each test gets its own random empty
		/// folder.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly string output;

		public LFPUpdateTests()
		{
			Directory.CreateDirectory(folder);
			Environment.CurrentDirectory = folder;
			output = Path.Combine(folder, "printer.out");
			Environment.SetEnvironmentVariable("EPCOM_OUTPUT", output);
			Control.CheckForIllegalCrossThreadCalls = true;
		}

		public void Dispose()
		{
			// Clearing both variables keeps one test's printer from leaking into the next.
			Environment.SetEnvironmentVariable("EPCOM_DEVICE_ID", null);
			Environment.SetEnvironmentVariable("EPCOM_OUTPUT", null);
			// The old directory is restored first, because Windows will not delete a process's
			// current directory.
			Environment.CurrentDirectory = oldDirectory;
			Directory.Delete(folder, true);
		}

		private static LFPUpgForm StartWith(string deviceId)
		{
			Environment.SetEnvironmentVariable("EPCOM_DEVICE_ID", deviceId);
			return new LFPUpgForm();
		}

		private static LFPUpgForm Upgrade(string model)
		{
			LFPUpgForm form = StartWith("MFG:EPSON;CMD:ESCPL2;MDL:" + model + ";");
			form.Show();
			Button button = (Button)form.Controls["btnUpgrade"];
			button.PerformClick();
			Stopwatch watch = Stopwatch.StartNew();
			// The loop waits for the button to be enabled again, giving up after 20 seconds.
			// DoEvents keeps the form's message queue running; without it, nothing the form posts
			// to its own thread could run.
			while (!button.Enabled && watch.Elapsed < TimeSpan.FromSeconds(20))
				Application.DoEvents();
			Assert.True(button.Enabled, "the upgrade did not finish");
			return form;
		}

		[Fact]
		public void StartShowsTheEpsonModelOrNoPrinter()
		{
			using (LFPUpgForm form = StartWith("MFG:EPSON;CMD:ESCPL2;MDL:Model X1;"))
				Assert.Equal("Model X1", form.Controls["lblName"].Text);
			using (LFPUpgForm form = StartWith("MFG:OTHER;CMD:X;MDL:Model X1;"))
				Assert.Equal("No EPSON printer found", form.Controls["lblName"].Text);
			using (LFPUpgForm form = StartWith(null))
				Assert.Equal("No EPSON printer found", form.Controls["lblName"].Text);
		}

		[Fact]
		public void UpgradeSendsTheMappedFirmwareFileToThePrinter()
		{
			byte[] firmware = new byte[10000];
			// A fixed seed gives the same 10000 bytes on every run.
			new Random(1).NextBytes(firmware);
			File.WriteAllBytes("fw.bin", firmware);
			File.WriteAllText("TConfig.txt", "[fw.bin]\nModel X1\n");

			using (Upgrade("Model X1"))
				Assert.Equal(firmware, File.ReadAllBytes(output));
		}

		[Fact]
		public void UpgradeShowsWhyItCannotSend()
		{
			File.WriteAllText("TConfig.txt", "[missing.bin]\nModel Y2\n[fw.bin]\nModel X1\n");
			File.WriteAllBytes("fw.bin", new byte[10]);

			using (LFPUpgForm form = Upgrade("Model Z9"))
				Assert.Equal("Model Z9 Name not found in TConfig.txt\r\n", form.Controls["txtBoxErr"].Text);
			using (LFPUpgForm form = Upgrade("Model Y2"))
				Assert.Equal("Test file not found\r\n", form.Controls["txtBoxErr"].Text);
			// Neither failure above may write anything to the printer.
			Assert.False(File.Exists(output));

			// A printer that takes no data: its output folder does not exist.
			Environment.SetEnvironmentVariable("EPCOM_OUTPUT", Path.Combine(folder, "unplugged", "printer.out"));
			using (LFPUpgForm form = Upgrade("Model X1"))
			{
				Assert.Equal("Printing I/O error\r\n", form.Controls["txtBoxErr"].Text);
				// A failed upgrade must not leave the status showing "Ready".
				Assert.NotEqual("Ready", ((StatusStrip)form.Controls["statusStrip1"]).Items["toolStripStatusLabel"].Text);
			}
		}

		[Fact]
		public void InitTableReadsSectionsAndModels()
		{
			Table table = new Table();
			// TConfig.txt does not exist yet.
			Assert.False(table.InitTable());

			File.WriteAllText("TConfig.txt",
				"Model X1\n[ fw.bin ]\nModel A\n\nModel B\n[other.bin]\nModel C\nModel A\nModel D\n");
			Assert.False(table.InitTable());
			// A count of 3 shows that these lines add nothing: the model before any section, the
			// blank line, the repeated Model A, and Model D after it. Model A keeps its first
			// file, and the spaces in "[ fw.bin ]" are trimmed.
			Assert.Equal(3, table.TTABLE.Count);
			Assert.Equal("fw.bin", table.TTABLE["Model A"]);
			Assert.Equal("fw.bin", table.TTABLE["Model B"]);
			Assert.Equal("other.bin", table.TTABLE["Model C"]);
		}
	}
}
