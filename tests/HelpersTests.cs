using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Helpers;
using Helpers.Attr;
using Helpers.Debug;
using Helpers.Resonance;
using Helpers.Translate;
using Resonance.EKKR;
using Xunit;

public class ByteAndTextTests
{
	[Fact]
	public void ByteArray_helpers()
	{
		var a = new byte[] { 0x0A, 0xFF };
		Assert.Equal("0A:FF", a.ToString(":"));
		Assert.Equal("01-02-03", ByteArray.ToString(new byte[] { 1 }, new byte[] { 2, 3 }));
		Assert.Equal("0AFF", ByteArray.ToString(a));
		Assert.Equal(new byte[] { 1, 2, 3 }, ByteArray.Concat(new byte[] { 1 }, new byte[] { 2, 3 }));
		Assert.Equal(new[] { 4, 4, 2 }, ByteArray.Split(new byte[10], 4).Select(p => p.Length));
		Assert.Equal(new byte[] { 0xF0, 0x0F }, ByteArray.xor(new byte[] { 0xFF, 0xFF }, new byte[] { 0x0F, 0xF0 }));
		var s = ByteArray.ToSbyteArray(new byte[] { 200, 1 });
		Assert.Equal(new sbyte[] { -56, 1 }, s);
		Assert.Equal(new byte[] { 200, 1 }, ByteArray.FromSbyteArray(s));

		Assert.True(ByteArray.Compare(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
		Assert.False(ByteArray.Compare(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
		Assert.False(ByteArray.Compare(new byte[] { 1, 2 }, new byte[] { 1 }));
		Assert.False(ByteArray.Compare(null, new byte[0]));
		Assert.True(ByteArray.Compare(null, null));
		Assert.True(ByteArray.Equals(new byte[] { 7 }, new byte[] { 7 }));

		var data = new byte[] { 1, 2, 3, 4, 5 };
		Assert.Equal(new byte[] { 2, 3 }, data.GetBytes(1, 2));
		Assert.Equal(new byte[] { 4, 5 }, data.SubArray(3, 2));
		Assert.ThrowsAny<ArgumentException>(() => data.GetBytes(4, 2));
	}

	[Fact]
	public void Compact_int_lists()
	{
		Assert.Equal("1-3,5,7-8", new[] { 1, 2, 3, 5, 7, 8 }.ToString(Options.Compact));
		Assert.Equal("1-3,7,5-6", new[] { 1, 2, 3, 7, 5, 6 }.ToString(Options.Compact));
		Assert.Equal("2147483646-2147483647,1", new[] { int.MaxValue - 1, int.MaxValue, 1 }.ToString(Options.Compact));
		Assert.Equal("1,2,3", new[] { 1, 2, 3 }.ToString(Options.None));
		Assert.Equal("", new int[0].ToString(Options.Compact));
	}

	[Fact]
	public void Sequence_and_string_extensions()
	{
		var pairs = new List<string>();
		Assert.Equal(new[] { "a1", "b2" }, new[] { "a", "b" }.CombineWithSequence(new[] { 1, 2 }, (x, y) => x + y));
		var uneven = new[] { "a", "b" }.CombineWithSequence(new[] { 1 }, (x, y) => x + y);
		Assert.Throws<InvalidOperationException>(() => { foreach (var p in uneven) pairs.Add(p); });
		Assert.Equal(new[] { "a1" }, pairs);

		Assert.Equal("abc", "abcdef".ForceLength(3));
		Assert.Equal("ab..", "ab".ForceLength(4, '.'));
		Assert.Equal("000", ((string)null).ForceLength(3, '0'));

		Assert.Equal(new[] { "ab", "cde", "f" }, "abcdef".SplitTo(2, 3));
		Assert.Equal(new[] { "ab", "" }, "ab".SplitTo(2));
		Assert.Throws<InvalidOperationException>(() => "abc".SplitTo(2, 2));

		Assert.True(5.Between(1, 5));
		Assert.False(5.Between(6, 1));
		Assert.True("m".Between("a", "z"));
		Assert.False("m".Between("z", "a"));
		Assert.False(((int?)null).Between(1, 2));

		var attrs = FileAttributes.ReadOnly | FileAttributes.Hidden;
		Assert.True(attrs.IsFlagSet(FileAttributes.Hidden));
		Assert.False(attrs.IsFlagSet(FileAttributes.Hidden | FileAttributes.System));
		Assert.True(attrs.IsAnyFlagSet(FileAttributes.Hidden | FileAttributes.System));
		Assert.False(attrs.IsAnyFlagSet((FileAttributes)0));
		Assert.True(5.IsBitSet(2));
		Assert.False(5.IsBitSet(1));
		Assert.True((1L << 40).IsBitSet(40));

		Assert.Equal("1-2", new[] { 1, 2 }.Join("-"));
		Assert.True(3.In(1, 2, 3));
		Assert.False("x".In(myExtensions.ToHashSet(new[] { "a" })));
		var d = new Dictionary<string, int> { { "a", 1 } };
		Assert.Equal(1, d.GetValueOrDefault("a", 7));
		Assert.Equal(7, d.GetValueOrDefault("x", 7));
		Assert.Equal(0, d.GetValueOrDefault("x"));
		Assert.Equal("", ((decimal?)null).formatN2());
		Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "a.txt"), "a.txt".AppendToExeDir());
		Assert.Equal("a=1", "{0}={1}".FormatWith("a", 1));
		Assert.Throws<ArgumentException>(() => new int[0].NotNullOrEmpty());
		var original = new[] { 1 };
		Assert.NotSame(original, original.CloneT());
	}

	[Fact]
	public void Translator_lookups()
	{
		Assert.Equal(20, 2.TranslateFrom(1, 2, 3).To(10, 20, 30));
		Assert.Equal(9, 9.TranslateFrom(1, 2, 3).To(10, 20, 30));
		Assert.Equal("b", 2.TranslateFrom(1, 2).ToType("none", "a", "b"));
		Assert.Equal("none", 9.TranslateFrom(1, 2).ToType("none", "a", "b"));
		Assert.Throws<ArgumentException>(() => 1.TranslateFrom(1, 2).To(10));
	}

	[Fact]
	public void Compact_exception_text()
	{
		var e = new InvalidOperationException("x");
		Assert.Equal("InvalidOperationException: x", e.ToString(Options.Compact));
		Assert.Equal(e.ToString(), e.ToString(Options.None));
		Assert.Equal("InvalidOperationException: x", ((Compact)e).ToString());
	}

	[Fact]
	public void Register_CRC_agrees_with_request_frames()
	{
		var frame = new RequestMessage { Text = "SUMM123" }.GetBytes(true);
		var body = frame.Take(frame.Length - 2).ToArray();
		Assert.Equal(BitConverter.ToUInt16(frame, frame.Length - 2), CRC.Get(body));
		Assert.Equal(CRC.Get(body), CRC.Get(frame, 0, body.Length));
		Assert.Equal(0, CRC.Get(new byte[0]));
	}
}

public class LazyAndCachedValueTests
{
	[Fact]
	public void LazyValue_computes_once_and_retries_failures()
	{
		int calls = 0;
		var lv = LazyValue.Create(() => { if (++calls == 1) throw new IOException(); return calls; });
		Assert.Throws<IOException>(() => lv.Value);
		Assert.False(lv.HasValue);
		Assert.Equal(2, lv.Value);
		int v = lv;
		Assert.Equal(2, v);
		Assert.Equal(2, calls);
		lv.Reset();
		Assert.Equal(3, lv.Value);
	}

	[Fact]
	public void LazyValue_async_start_and_materialize_callback()
	{
		var started = LazyValue.Create(() => 5, LazyValueOptions.BeginGetValueAsync | LazyValueOptions.LowPriority);
		for (int i = 0; i < 500 && !started.HasValue; i++)
			Thread.Sleep(10);
		Assert.True(started.HasValue);

		var got = new ManualResetEventSlim();
		int seen = 0;
		var lv = LazyValue.Create(() => 7);
		lv.MaterializeAsync(x => { seen = x; got.Set(); });
		Assert.True(got.Wait(5000));
		Assert.Equal(7, seen);
	}

	[Fact]
	public void LazyValue_abort()
	{
		Assert.Throws<InvalidOperationException>(() => LazyValue.Aborting);

		var inside = new ManualResetEventSlim();
		var lv = LazyValue.Create(() =>
		{
			inside.Set();
			while (!LazyValue.Aborting)
				Thread.Sleep(1);
			return -1;
		});
		var reader = new Thread(() => lv.Materialize());
		reader.Start();
		Assert.True(inside.Wait(5000));
		lv.AbortGettingValue();
		Assert.True(reader.Join(5000));
		Assert.Equal(-1, lv.Value);

		var aborted = new LazyValue<int>(() => 1);
		aborted.AbortGettingValue();
		Assert.Throws<OperationCanceledException>(() => aborted.Value);
		Assert.Equal(0, aborted.InstantValue);
	}

	[Fact]
	public void Cached_values_functions_and_holders()
	{
		int calls = 0;
		var acv = AutoCachedValue.Create(() => ++calls);
		Assert.Equal(1, acv.Value);
		Assert.Equal(1, acv.Value);
		acv.Invalidate();
		Assert.False(acv.IsCached);
		Assert.Equal(2, acv.Value);

		CachedValue<string> cv = "x";
		Assert.True(cv.IsCached);
		Assert.Equal("(not cached)", default(CachedValue<string>).ToString());

		var args = new List<int>();
		var square = CachingFunc.Create((int x) => { args.Add(x); if (x < 0) throw new ArgumentException(); return x * x; });
		Assert.Equal(9, square(3));
		Assert.Equal(9, square(3));
		Assert.Throws<ArgumentException>(() => square(-1));
		Assert.Throws<ArgumentException>(() => square(-1));
		Assert.Equal(new[] { 3, -1, -1 }, args);

		var holder = new ValueHolder<int>(1);
		var changes = new List<string>();
		holder.PropertyChanged += (s, e) => changes.Add(e.PropertyName + "=" + holder.Value);
		holder.Value = 2;
		holder.Value = 2;
		Assert.Equal(new[] { "Value=2", "Value=2" }, changes);
		Assert.Single(new HashSet<ValueHolder<string>> { new ValueHolder<string>() });
	}

	[Fact]
	public void Hashtables_and_shallow_clone()
	{
		var h = new Hashtable<string, int> { ["a"] = 1 };
		Assert.Equal(1, h["a"]);
		Assert.Equal(0, h["missing"]);
		h.Remove("a");
		Assert.Equal(0, h["a"]);
		Hashtable<string, string> fromDict = new Dictionary<string, string> { { "k", "v" } };
		Assert.Equal("v", fromDict["k"]);

		var hi = new HashtableInterlocked<int, string>();
		hi[1] = "one";
		Assert.Equal("one", hi[1]);
		Assert.Null(hi[2]);

		var n = new Node { Name = "n", Next = new Node() };
		var copy = Clone.Instance(n);
		Assert.NotSame(n, copy);
		Assert.Same(n.Next, copy.Next);
	}
}

public class EventsErrorsAndTracingTests
{
	class Flaky : IEnumerable<int>
	{
		public IEnumerator<int> GetEnumerator() { return new E(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
		class E : IEnumerator<int>
		{
			int i;
			public int Current { get { return i; } }
			object IEnumerator.Current { get { return i; } }
			public bool MoveNext()
			{
				if (++i == 2)
					throw new IOException("second");
				return i <= 3;
			}
			public void Reset() { }
			public void Dispose() { }
		}
	}

	[Fact]
	public void Events_invoke_only_when_subscribed_and_protected_invocations_swallow()
	{
		Action none = null;
		none.InvokeIfNotNull();
		EventHandler<EventArgs> noHandler = null;
		noHandler.InvokeIfNotNull(this, EventArgs.Empty);
		int got = 0;
		Action<int> one = x => got = x;
		one.InvokeIfNotNull(4);
		Assert.Equal(4, got);

		Action<int, int> boom = (x, y) => { throw new InvalidOperationException(); };
		boom.InvokeProtected(1, 2);
		EventHandler eh = (s, e) => { throw new InvalidOperationException(); };
		eh.InvokeProtected(this);
	}

	[Fact]
	public void SkipErrors_goes_past_a_failing_step()
	{
		Assert.Equal(new[] { 1, 3 }, new Flaky().SkipErrors());
		var errors = new List<Exception>();
		Assert.Equal(new[] { 1, 3 }, new Flaky().SkipErrors(errors.Add));
		Assert.Equal("second", Assert.Single(errors).Message);

		var list = new List<int> { 1, 2, 3 };
		errors.Clear();
		var run = System.Threading.Tasks.Task.Run(() => { var got = new List<int>(); foreach (var x in list.SkipErrors(errors.Add)) { got.Add(x); list.Add(x); } return got; });
		Assert.True(run.Wait(TimeSpan.FromSeconds(5)), "SkipErrors hangs on a list modified while enumerated");
		Assert.Equal(new[] { 1 }, run.Result);
		Assert.IsType<InvalidOperationException>(Assert.Single(errors));
	}

	static string capture(Func<TextWriter> get, Action<TextWriter> set, Action a)
	{
		var old = get();
		var w = new StringWriter();
		set(w);
		try { a(); } finally { set(old); }
		return w.ToString();
	}

	[Fact]
	public void Ignore_swallows_and_writes_to_the_chosen_output()
	{
		Action boom = () => { throw new InvalidOperationException("boom"); };
		var listener = new StringWriter();
		var tl = new TextWriterTraceListener(listener);
		Trace.Listeners.Add(tl);
		try
		{
			var outText = capture(() => Console.Out, Console.SetOut, () => Exceptions.Ignore(boom, IgnoreFlags.ConsoleWriteLine));
			Assert.Equal("InvalidOperationException: boom", outText.Trim());

			var errText = capture(() => Console.Error, Console.SetError, () => Exceptions.Ignore(boom, IgnoreFlags.ConsoleErrWriteLine | IgnoreFlags.Verbose));
			Assert.Contains("InvalidOperationException: boom", errText);

			var silent = capture(() => Console.Out, Console.SetOut, () => Exceptions.Ignore(boom, false));
			Assert.Equal("", silent);

			Exceptions.Ignore(boom);
			tl.Flush();
			// Debug.Print is compiled only into DEBUG builds of Helpers.
#if DEBUG
			Assert.Contains("InvalidOperationException: boom", listener.ToString());
#endif
		}
		finally { Trace.Listeners.Remove(tl); }
	}

	[Fact]
	public void Timing_and_time_stamped_trace()
	{
		Assert.True(Diagnostics.Timing(() => Thread.Sleep(30)) >= TimeSpan.FromMilliseconds(25));
		Assert.True(Diagnostics.Timing(() => { }, "nothing") < TimeSpan.FromSeconds(5));
		Assert.Throws<IOException>(() => Diagnostics.Timing(() => { throw new IOException(); }));

		var w = new StringWriter();
		var listener = new DateTimeTraceListener(w);
		listener.Write("a");
		listener.WriteLine("b");
		listener.Flush();
		var lines = w.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
		Assert.Matches(@"^\[.+ .+\]   a\[.+ .+\]   b$", lines.Single());
	}
}

public class ReflectionAndNotifyTests
{
	[Description("type")]
	class Subject : INotifyPropertyChanged
	{
		[Description("a"), Category("x")]
		public int A { get; set; }
		[NotifyOnPropertyChanged("A")]
		public int B { get { return A * 2; } }
		[NotifyOnPropertyChanged("B")]
		public int C { get { return B + 1; } }
		[NotifyOnPropertyChanged(Everything = true)]
		public string All { get { return ""; } }
		public int Other { get; set; }
		public int M() { return 0; }
		public event PropertyChangedEventHandler PropertyChanged;
	}

	class CustomEvent : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
	}

	class Generic<T> : INotifyPropertyChanged
	{
		public int A { get; set; }
		[NotifyOnPropertyChanged("A")]
		public int B { get { return A; } }
		public event PropertyChangedEventHandler PropertyChanged;
	}

	[Fact]
	public void Attributes_and_member_names()
	{
		var a = typeof(Subject).GetProperty("A");
		Assert.Equal("a", a.GetAttribute<DescriptionAttribute>().Description);
		Assert.Null(typeof(Subject).GetProperty("Other").GetAttribute<DescriptionAttribute>());
		Assert.True(a.IsDefined<CategoryAttribute>());
		Assert.Single(a.GetAttributes<CategoryAttribute>());
		Assert.Empty(a.GetAttributes<BrowsableAttribute>(true));
		Assert.Equal("type", Attr.GetAttribute<DescriptionAttribute, Subject>().Description);

		Assert.Equal("A", ExpressionTree.GetMemberName<Subject>(s => s.A));
		Assert.Equal("All", ExpressionTree.GetMemberName<Subject>(s => s.All));
		Assert.Throws<NotSupportedException>(() => ExpressionTree.GetMemberName<Subject>(s => s.M()));
	}

	[Fact]
	public void NotifyChanged_follows_dependencies()
	{
		var s = new Subject();
		s.NotifyChanged("A");
		var seen = new List<string>();
		s.PropertyChanged += (o, e) => seen.Add(e.PropertyName);

		s.NotifyChanged("A");
		Assert.Equal(new[] { "A" }, seen);

		seen.Clear();
		s.NotifyChanged("A", true);
		Assert.Equal(new[] { "A", "B", "C", "All" }, seen);

		seen.Clear();
		s.NotifyChanged(x => x.Other, true);
		Assert.Equal(new[] { "Other", "All" }, seen);

		Assert.Throws<ApplicationException>(() => new CustomEvent().NotifyChanged("X"));
	}

	[Fact]
	public void NotifyChanged_with_dependencies_from_several_threads_on_new_types()
	{
		var objects = typeof(string).Assembly.GetExportedTypes().Where(t => t.IsClass && !t.ContainsGenericParameters).Take(200)
			.Select(t => (INotifyPropertyChanged)Activator.CreateInstance(typeof(Generic<>).MakeGenericType(t))).ToList();
		objects.ForEach(o => o.PropertyChanged += delegate { });
		var errors = new System.Collections.Concurrent.ConcurrentQueue<Exception>();
		var threads = Enumerable.Range(0, 4).Select(_ => new Thread(() =>
		{
			foreach (var o in objects)
				try { o.NotifyChanged("A", true); }
				catch (Exception e) { errors.Enqueue(e); }
		}) { IsBackground = true }).ToList();
		threads.ForEach(t => t.Start());
		Assert.True(threads.All(t => t.Join(TimeSpan.FromSeconds(10))));
		Assert.Empty(errors);
	}
}
