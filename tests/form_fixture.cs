using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ftps;
using pocketwt1;
using Xunit;

namespace tests
{
	/// <summary>
	/// Clears the configurator's profile library and the server's users, makes a storage card
	/// folder, and answers the modal dialogs and message boxes that the forms open, in the order
	/// given, from a timer that runs inside their message loops.
	/// </summary>
	public class form_fixture : IDisposable
	{
		public static string folder = Path.GetDirectoryName(typeof(PocketWT1).Assembly.Location) + "/";
		public static string card = "Storage Card Test";
		public ArrayList shown = new ArrayList();
		private Queue answers = new Queue();
		private ArrayList answered = new ArrayList();
		private int idle;
		private Timer timer = new Timer();

		public form_fixture()
		{
			ftpuser.setserverroot();
			clear();
			Directory.CreateDirectory("/" + card);
			timer.Interval = 50;
			timer.Tick += new EventHandler(tick);
			timer.Start();
		}

		private static void clear()
		{
			foreach (string pattern in new string[] { "*.WT1", "*.wt1", "*.usr" })
				foreach (string file in Directory.GetFiles(folder, pattern))
					File.Delete(file);
			if (Directory.Exists("/" + card))
				Directory.Delete("/" + card, true);
		}

		/// <summary>The next modal form gets this answer, run from its own message loop.</summary>
		public void then(Action<Form> answer)
		{
			answers.Enqueue(answer);
		}

		public void then(DialogResult result)
		{
			then(form => form.DialogResult = result);
		}

		private void tick(object sender, EventArgs e)
		{
			for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
			{
				Form form = Application.OpenForms[i];
				if (!form.Modal || !form.Visible || answered.Contains(form))
					continue;
				// A form that no answer waits for is cancelled after five seconds, so that the test
				// fails instead of hanging.
				if (answers.Count == 0 && ++idle < 100)
					return;
				idle = 0;
				answered.Add(form);
				// The file dialog shows the same form each time: it is answered again once hidden.
				form.VisibleChanged += delegate { if (!form.Visible) answered.Remove(form); };
				FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				shown.Add(((answers.Count > 0) ? "" : "unexpected ") + form.Text + ": " + ((text != null) ? text.GetValue(form) : form.GetType().Name));
				Action<Form> answer = (answers.Count > 0) ? (Action<Form>)answers.Dequeue() : f => f.DialogResult = DialogResult.Cancel;
				form.BeginInvoke((MethodInvoker)delegate { answer(form); });
				return;
			}
		}

		/// <summary>Asserts that every answer was taken, by a form that the test expected.</summary>
		public void done(params string[] expected)
		{
			Assert.Empty(answers);
			Assert.Equal(expected, (string[])shown.ToArray(typeof(string)));
			shown.Clear();
		}

		public static T get<T>(object form, string name)
		{
			return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(form);
		}

		public static string[] items(System.Collections.IList list)
		{
			string[] names = new string[list.Count];
			list.CopyTo(names, 0);
			Array.Sort(names);
			return names;
		}

		public static void click(object form, string name)
		{
			object control = get<object>(form, name);
			if (control is MenuItem)
				((MenuItem)control).PerformClick();
			else
				((Button)control).PerformClick();
		}

		public static void type(object form, string name, string text)
		{
			get<Control>(form, name).Text = text;
		}

		public static PocketWT1 open_main()
		{
			PocketWT1 main = new PocketWT1();
			main.Show();
			Application.DoEvents();
			return main;
		}

		public static string profile(string name, string essid)
		{
			File.WriteAllText(folder + name + ".WT1", "WvLanEssId=" + essid + "\nWvLanChannel=6\n");
			return folder + name + ".WT1";
		}

		public void Dispose()
		{
			timer.Stop();
			foreach (Form form in new ArrayList(Application.OpenForms))
				form.Close();
			clear();
		}
	}
}
