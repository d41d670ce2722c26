using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Quake2Handler.Tests
{
	/// <summary>
	/// Runs the program through Main against a registry of its own: MONO_REGISTRY_PATH points Mono's
	/// HKEY_CLASSES_ROOT at a fresh temporary folder, so the machine's keys are never touched.
	/// </summary>
	public class MainTests
	{
		static readonly string root = Path.Combine(Path.GetTempPath(), "quake2-tests-" + Guid.NewGuid());
		static readonly string registry = Path.Combine(root, "registry");
		static readonly string game = Path.Combine(root, "quake 2", "quake2.exe");
		static readonly string command = String.Format("\"{0}\" +connect \"%1\"", game);

		// Captions of the dialogs in the order they opened, and the window's state at each Capture step.
		List<string> shown = new List<string>();
		List<string> states = new List<string>();
		bool acceptFile;

		static MainTests()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
			Directory.CreateDirectory(Path.GetDirectoryName(game));
			File.WriteAllText(game, "");
		}

		public MainTests()
		{
			Registry.ClassesRoot.DeleteSubKeyTree("quake2", false);
		}

		/// <summary>
		/// Runs Main. Each tick answers the dialog that is open, else hands the next step to the
		/// window, else closes it.
		/// </summary>
		void Run(params Action<main>[] steps)
		{
			Queue<Action<main>> queue = new Queue<Action<main>>(steps);
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				main window = null;
				foreach (Form form in new ArrayList(Application.OpenForms))
				{
					if (form is main)
						window = (main) form;
					else if (form.Visible)
					{
						shown.Add(form.Text);
						if (acceptFile && form.AcceptButton != null)
							form.AcceptButton.PerformClick();
						else
							form.Close();
						return;
					}
				}
				if (window != null && queue.Count > 0)
					window.BeginInvoke(queue.Dequeue(), window);
				else if (window != null)
					window.Close();
			};
			timer.Start();
			typeof(main).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			timer.Dispose();
		}

		static T Field<T>(main window, string name)
		{
			return (T) typeof(main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
		}

		static Action<main> Click(string button)
		{
			return window => Field<Button>(window, button).PerformClick();
		}

		/// <summary>
		/// Browses to the test's executable and answers the file dialog with OK or Cancel.
		/// </summary>
		Action<main> Browse(bool ok)
		{
			return window =>
			{
				acceptFile = ok;
				Field<OpenFileDialog>(window, "openFileDialog1").FileName = game;
				Field<Button>(window, "btnBrowse").PerformClick();
			};
		}

		/// <summary>
		/// Keeps the box's text followed by the names of the enabled buttons.
		/// </summary>
		void Capture(main window)
		{
			string state = Field<TextBox>(window, "txtQ2").Text;
			foreach (string button in new string[] { "btnBrowse", "btnInstall", "btnRemove" })
				if (Field<Button>(window, button).Enabled)
					state += " " + button;
			states.Add(state);
		}

		static void WriteCommand()
		{
			using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"quake2\shell\open\command"))
				key.SetValue("", command);
		}

		static object Value(string key, string name)
		{
			return Registry.GetValue(@"HKEY_CLASSES_ROOT\" + key, name, null);
		}

		[Fact]
		public void StartShowsTheCurrentHandler()
		{
			Run(Capture);
			// A command key with no value, as a halted install leaves it, shows an empty path.
			Registry.ClassesRoot.CreateSubKey(@"quake2\shell\open\command").Close();
			Run(Capture);
			WriteCommand();
			Run(Capture);
			Assert.Equal(new string[] { "(None) btnBrowse", " btnRemove", game + " btnRemove" }, states);
		}

		[Fact]
		public void BrowseOkEnablesInstallAndCancelChangesNothing()
		{
			Run(Browse(false), Capture, Browse(true), Capture);
			Assert.Equal(new string[] { "(None) btnBrowse", game + " btnBrowse btnInstall" }, states);
			Assert.Equal(new string[] { "Select Quake II Executable", "Select Quake II Executable" }, shown);
		}

		[Fact]
		public void InstallWritesTheHandlerKeys()
		{
			Run(Browse(true), Click("btnInstall"), Capture);
			Assert.Equal("URL:Quake2 Protocol", Value("quake2", ""));
			Assert.Equal("http://en.wikipedia.org/wiki/Quake_II", Value("quake2", "URL Protocol"));
			Assert.Equal(game + ",0", Value(@"quake2\DefaultIcon", ""));
			Assert.Equal(command, Value(@"quake2\shell\open\command", ""));
			Assert.Equal(new string[] { "Select Quake II Executable", "URL Handler Installed" }, shown);
			Assert.Equal(new string[] { game + " btnRemove" }, states);
		}

		[Fact]
		public void RemoveDeletesTheWholeTree()
		{
			WriteCommand();
			Run(Click("btnRemove"), Capture);
			Assert.Null(Registry.ClassesRoot.OpenSubKey("quake2"));
			Assert.Equal(new string[] { "(None) btnBrowse" }, states);
			Assert.Equal(new string[] { "URL Handler Removed" }, shown);
		}

		[Fact]
		public void FailuresShowTheErrorMessage()
		{
			// The key is removed by someone else while the window is open.
			WriteCommand();
			Run(window => Registry.ClassesRoot.DeleteSubKeyTree("quake2"), Click("btnRemove"));

			// A plain file stands where the folder of quake2\shell goes.
			Directory.CreateDirectory(Path.Combine(registry, "ClassesRoot", "quake2"));
			File.WriteAllText(Path.Combine(registry, "ClassesRoot", "quake2", "shell"), "");
			Run(Browse(true), Click("btnInstall"));
			Assert.Null(Value(@"quake2\shell\open\command", ""));
			Assert.Equal(new string[] { "Error", "Select Quake II Executable", "Error" }, shown);
		}
	}
}
