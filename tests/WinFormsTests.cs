/*
 * Tests the Helpers WinForms tools (BgWork, binding extensions, TextBox and grid helpers, a trace
 * listener, a border painter and invoke helpers) on one background UI thread. OnForm runs each
 * test body there through Invoke on a fresh shown form, and rethrows its exception on the test
 * thread. WaitFor pumps messages while polling, so callbacks posted to the UI thread can run while
 * the test waits on that same thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Helpers;
using Helpers.DataBindings;
using Helpers.Winforms;
using Xunit;

/// <summary>
/// Mono's WinForms marshals to the first thread that ran a message loop, so every test runs on one
/// shared UI thread, inside a shown Form; WaitFor pumps messages.
/// </summary>
[Collection("WinForms")]
public class WinFormsTests
{
	/// <summary>
	/// Static initialization starts the UI thread once, on first use of the class; the hidden host
	/// form is the Invoke target.
	/// </summary>
	static readonly Form host = start_ui_thread();

	static Form start_ui_thread()
	{
		Form h = null;
		var ready = new ManualResetEventSlim();
		var t = new Thread(() =>
		{
			h = new Form { ShowInTaskbar = false };
			h.CreateControl();
			// Reading Handle makes the window handle on this thread; Invoke needs a handle and
			// marshals to the thread that made it.
			var handle = h.Handle;
			// Set only after the handle exists, so the first Invoke can't come too early.
			ready.Set();
			// A message loop with no main form; being a background thread, it doesn't keep the
			// process alive.
			Application.Run();
		});
		t.IsBackground = true;
		t.SetApartmentState(ApartmentState.STA);
		t.Start();
		ready.Wait();
		return h;
	}

	static void OnForm(Action<Form> body)
	{
		Exception error = null;
		// Invoke blocks until the body ends on the UI thread; the exception is stored and rethrown
		// below with the original as inner exception.
		host.Invoke((Action)(() =>
		{
			// The form is closed and disposed in finally, so a failing body leaves no window
			// behind.
			var form = new Form { Width = 800, Height = 600, StartPosition = FormStartPosition.Manual };
			try
			{
				form.Show();
				// Lets the form finish showing before the body runs.
				Application.DoEvents();
				body(form);
			}
			catch (Exception ex) { error = ex; }
			finally { form.Close(); form.Dispose(); }
		}));
		if (error != null)
			throw new Exception("on the UI thread: " + error.Message, error);
	}

	static void WaitFor(Func<bool> condition, int ms = 10000)
	{
		var end = DateTime.UtcNow.AddMilliseconds(ms);
		while (!condition())
		{
			Assert.True(DateTime.UtcNow < end, "condition not met in time");
			// WaitFor runs on the UI thread inside OnForm, so without this pumping posted
			// callbacks and binding updates would never run and every wait would hit its timeout.
			Application.DoEvents();
			Thread.Sleep(5);
		}
	}

	public class Data : INotifyPropertyChanged
	{
		string name; int number;
		public string Name { get { return name; } set { name = value; Changed("Name"); } }
		public int Number { get { return number; } set { number = value; Changed("Number"); } }
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Raises PropertyChanged on every set, even when the value doesn't change.
		/// </summary>
		void Changed(string p) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p)); }
	}

	[Fact]
	public void BgWork_runs_queued_works_in_order_and_posts_results_on_the_ui_thread()
	{
		OnForm(form =>
		{
			var ui = Thread.CurrentThread;
			var log = new List<string>();
			var bg = new BgWork();
			bg.Do("one", () => { Thread.Sleep(50); lock (log) log.Add("w1"); }, () => log.Add("p1"));
			bg.Do("two", () => { lock (log) log.Add("w2"); return 42; }, r => log.Add("p2:" + r + ":" + (Thread.CurrentThread == ui)));
			bg.Do("three", () => { lock (log) log.Add("w3"); });
			WaitFor(() => bg.IsIdle);
			// Works run one at a time in queue order, each post before the next work: w1 sleeps 50
			// ms yet p1 still precedes w2; 42 reaches the second post on the UI thread.
			Assert.Equal(new[] { "w1", "p1", "w2", "p2:42:True", "w3" }, log);
		});
	}

	[Fact]
	public void BgWork_reports_errors_of_work_and_post()
	{
		OnForm(form =>
		{
			var errors = new List<string>();
			var posted = false;
			var bg = new BgWork();
			bg.Error += (s, e) => errors.Add(e.Name + ":" + e.Exception.Message);
			bg.Do("bad work", () => { throw new InvalidOperationException("w"); }, () => posted = true);
			bg.Do("bad post", () => { }, () => { throw new InvalidOperationException("p"); });
			WaitFor(() => bg.IsIdle);
			// A failing work skips its post; both failures reach Error in order, and the queue
			// goes on after them.
			Assert.False(posted);
			Assert.Equal(new[] { "bad work:w", "bad post:p" }, errors);
		});
	}

	[Fact]
	public void BgWork_raises_OperationTimeout_once_the_timeout_has_passed()
	{
		OnForm(form =>
		{
			var timeouts = new List<string>();
			var bg = new BgWork { Timeout = 50 };
			bg.OperationTimeout += (s, e) => timeouts.Add(e.Name);
			bg.Do("quick", () => { });
			WaitFor(() => bg.IsIdle);
			// Only this 400 ms work outlasts Timeout 50; the event can come after the queue is
			// idle, hence the extra wait.
			bg.Do("slow", () => Thread.Sleep(400));
			WaitFor(() => bg.IsIdle);
			WaitFor(() => timeouts.Count > 0);
			Assert.Equal(new[] { "slow" }, timeouts);
		});
	}

	[Fact]
	public void BgWork_busy_state_disables_bound_controls_and_shows_the_throbber()
	{
		OnForm(form =>
		{
			var button = new Button();
			form.Controls.Add(button);
			var bg = new BgWork { MasterControl = form, ShowThrobber = true };
			var changes = new List<string>();
			bg.PropertyChanged += (s, e) => changes.Add(e.PropertyName + "=" + bg.IsBusy);
			bg.Bind_Idle_to_Enabled(button);
			bg.BindMasterControlEnabled();
			var release = new ManualResetEventSlim();

			// The work blocks until release is set, 10 seconds at most, so a failed assertion
			// can't hold it forever.
			bg.Do("Печать", () => release.Wait(10000));
			Assert.True(bg.IsBusy);
			Assert.False(bg.IsIdle);
			// Mono's Binding follows NameChanged events only, not INotifyPropertyChanged, so the
			// bound values are read again here.
			button.DataBindings.ReadAll();
			form.DataBindings.ReadAll();
			Assert.False(button.Enabled);
			Assert.False(form.Enabled);

			var throbber = form.Controls.OfType<UserControl>().Single();
			Assert.True(throbber.Visible);
			Assert.Equal("Печать...", throbber.Text);
			// Centred: half the difference between form and throbber in width and in height.
			Assert.Equal(new Point((form.Width - throbber.Width) / 2, (form.Height - throbber.Height) / 2), throbber.Location);
			var image = throbber.Controls.OfType<Label>().Single(l => l.Image != null).Image;
			Assert.True(image.Width <= 94 && image.Height <= 88);

			release.Set();
			WaitFor(() => bg.IsIdle);
			button.DataBindings.ReadAll();
			form.DataBindings.ReadAll();
			Assert.True(button.Enabled && form.Enabled);
			Assert.False(throbber.Visible);
			// Each entry pairs the changed property with IsBusy at that moment, so IsIdle=True
			// means IsIdle changed while busy.
			Assert.Equal(new[] { "IsBusy=True", "IsIdle=True", "IsBusy=False", "IsIdle=False" }, changes);
		});
	}

	[Fact]
	public void Bindings_by_selector_names_and_formatter()
	{
		OnForm(form =>
		{
			var data = new Data { Name = "a", Number = 5 };
			var box = new TextBox();
			var label = new Label();
			var other = new Label();
			form.Controls.AddRange(new Control[] { box, label, other });

			// The selectors give the names: Text on the control, Name on the data.
			var b = box.AddBinding(c => c.Text, data, d => d.Name);
			Assert.Equal("Text", b.PropertyName);
			Assert.Equal("Name", b.BindingMemberInfo.BindingField);
			Assert.Equal("a", box.Text);
			box.Text = "b";
			b.WriteValue();
			Assert.Equal("b", data.Name);

			var b2 = other.DataBindings_Add(c => c.Tag, data, d => d.Number);
			Assert.Equal("Number", b2.BindingMemberInfo.BindingField);
			Assert.Equal(5, other.Tag);

			// The formatter turns Number 5 into #5 whenever the binding reads.
			label.Add_Formatter("Text", data, "Number", (int n) => "#" + n);
			Assert.Equal("#5", label.Text);
			data.Number = 7;
			label.DataBindings.ReadAll();
			Assert.Equal("#7", label.Text);

			// a value that F can't take passes through unchanged
			var passed = new Label();
			form.Controls.Add(passed);
			passed.DataBindings.Add_Formatter("Text", data, "Name", (int n) => "#" + n);
			Assert.Equal("b", passed.Text);
		});
	}

	[Fact]
	public void Bindings_read_write_update_modes_and_remove()
	{
		OnForm(form =>
		{
			var data = new Data { Name = "a" };
			var box = new TextBox();
			form.Controls.Add(box);
			// With DataSourceUpdateMode.Never typing doesn't reach data; ReadAll puts a back in
			// the box, and WriteAll pushes the typed text on demand.
			box.DataBindings.Add("Text", data, "Name", true, DataSourceUpdateMode.Never);

			box.Text = "typed";
			Assert.Equal("a", data.Name);
			box.DataBindings.ReadAll();
			Assert.Equal("a", box.Text);
			box.Text = "typed";
			box.DataBindings.WriteAll();
			Assert.Equal("typed", data.Name);

			var bs = new BindingSource { DataSource = data };
			var box2 = new TextBox();
			form.Controls.Add(box2);
			box2.DataBindings.Add("Text", bs, "Name", true, DataSourceUpdateMode.Never);
			// Stopping and starting control updates on the BindingSource switches each of its
			// bindings' ControlUpdateMode between Never and OnPropertyChanged.
			bs.StopControlUpdates();
			Assert.Equal(ControlUpdateMode.Never, box2.DataBindings[0].ControlUpdateMode);
			bs.StartControlUpdates();
			Assert.Equal(ControlUpdateMode.OnPropertyChanged, box2.DataBindings[0].ControlUpdateMode);

			// From here each change of box2's text reaches data at once.
			bs.SetDataSourceUpdateMode(DataSourceUpdateMode.OnPropertyChanged);
			box2.Text = "live";
			Assert.Equal("live", data.Name);
			box2.Text = "x";
			// WriteAll(true) writes x through and leaves the control update mode at
			// OnPropertyChanged afterwards.
			bs.WriteAll(true);
			Assert.Equal("x", data.Name);
			Assert.Equal(ControlUpdateMode.OnPropertyChanged, box2.DataBindings[0].ControlUpdateMode);

			box.DataBindings.Remove("Text");
			// Removing a binding that is already gone is expected to do nothing.
			box.DataBindings.Remove("Text");
			Assert.Empty(box.DataBindings);
		});
	}

	[Fact]
	public void TextBox_GetValue_and_DataBoundItem()
	{
		OnForm(form =>
		{
			var box = new TextBox { Text = "12" };
			Assert.Equal(12, box.GetValue<int>());
			box.Text = "  ";
			// With true a blank box gives null and bad text throws FormatException; without it bad
			// text gives null.
			Assert.Null(box.GetValue<int>(true));
			box.Text = "x1";
			Assert.Null(box.GetValue<int>());
			Assert.Throws<FormatException>(() => box.GetValue<int>(true));

			var grid = new DataGridView { DataSource = new List<Data> { new Data { Name = "row" } } };
			form.Controls.Add(grid);
			// Rows appear only once pending messages have run, so the test waits for them.
			WaitFor(() => grid.Rows.Count > 0);
			Assert.Equal("row", grid.Rows[0].GetDataBoundItemOrDefault<Data>().Name);
			// The row holds a Data, so asking for string gives null.
			Assert.Null(grid.Rows[0].GetDataBoundItemOrDefault<string>());
		});
	}

	class Probe : Control
	{
		/// <summary>
		/// Exposes the protected OnPaint so the border painter draws onto a bitmap.
		/// </summary>
		public void Draw(Graphics g) { OnPaint(new PaintEventArgs(g, ClientRectangle)); }
	}

	[Fact]
	public void Trace_listener_border_painter_and_invoke_helpers()
	{
		OnForm(form =>
		{
			var box = new TextBox { Multiline = true };
			form.Controls.Add(box);
			var listener = new TextBoxTraceListener(box);
			listener.Write("a\0b");
			listener.WriteLine("c");
			// The box is filled later, so the test waits: the NUL becomes U+00A0 and WriteLine
			// adds CRLF.
			WaitFor(() => box.Text == "a\u00a0bc\r\n");

			var probe = new Probe { Size = new Size(20, 10) };
			probe.BorderPainterAttach(ButtonBorderStyle.Solid, Color.Red);
			using (var bmp = new Bitmap(20, 10))
			{
				using (var g = Graphics.FromImage(bmp))
				{
					g.Clear(Color.White);
					probe.Draw(g);
				}
				// Red opposite corners and a white centre show a border around the 20 by 10
				// control, not a fill.
				Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(0, 0).ToArgb());
				Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(19, 9).ToArgb());
				Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(10, 5).ToArgb());
			}

			var ui = Thread.CurrentThread;
			Thread seen = null, begun = null;
			int got = 0;
			var worker = new Thread(() =>
			{
				// From the worker, InvokeFunc returns 3 computed on the UI thread and InvokeAction
				// adds 4 there, giving 7; BeginInvokeAction doesn't wait, so its run shows only
				// once WaitFor pumps messages.
				got = form.InvokeFunc(() => { seen = Thread.CurrentThread; return 3; });
				form.InvokeAction((int x) => got += x, 4);
				form.BeginInvokeAction(() => begun = Thread.CurrentThread);
			});
			worker.Start();
			WaitFor(() => !worker.IsAlive && begun != null);
			Assert.Equal(7, got);
			Assert.Same(ui, seen);
			Assert.Same(ui, begun);
		});
	}
}
