// Stand-in for Xamarin.Forms services: Device (main-thread queue, timers), MessagingCenter, DependencyService, Command.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
	public static class Device
	{
		public const string iOS = "iOS";
		public const string Android = "Android";
		public const string UWP = "UWP";
		public const string macOS = "macOS";
		public const string GTK = "GTK";
		public const string Tizen = "Tizen";
		public const string WPF = "WPF";
		/// <summary>
		/// Starts as Android and can be assigned, whereas Xamarin.Forms reports the platform the
		/// app is running on.
		/// </summary>
		public static string RuntimePlatform { get; set; } = Android;
		public static TargetIdiom Idiom { get; set; } = TargetIdiom.Phone;
		/// <summary>
		/// Always LeftToRight, whatever the device's own direction, unlike Xamarin.Forms.
		/// </summary>
		public static FlowDirection FlowDirection => FlowDirection.LeftToRight;
		public static bool IsInvokeRequired => !Dispatcher.IsMainThread;
		internal static readonly List<string> Flags = new List<string>();

		public static void SetFlags(IReadOnlyList<string> flags) { Flags.Clear(); Flags.AddRange(flags); }
		/// <summary>
		/// The action runs only when the queue is pumped through Dispatcher.RunPending, and an
		/// exception it throws is caught, added to Dispatcher.Errors and recorded instead of
		/// escaping as it would on the Xamarin.Forms UI thread.
		/// </summary>
		public static void BeginInvokeOnMainThread(Action action) => Dispatcher.Post(action);
		public static Task InvokeOnMainThreadAsync(Action action) => InvokeOnMainThreadAsync(() => { action(); return true; });
		public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
		{
			var tcs = new TaskCompletionSource<T>();
			Dispatcher.Post(() => { try { tcs.SetResult(func()); } catch (Exception e) { tcs.SetException(e); } });
			return tcs.Task;
		}
		public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => InvokeOnMainThreadAsync<object>(async () => { await funcTask(); return null; });
		public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
		{
			var tcs = new TaskCompletionSource<T>();
			Dispatcher.Post(async () => { try { tcs.SetResult(await funcTask()); } catch (Exception e) { tcs.SetException(e); } });
			return tcs.Task;
		}
		/// <summary>
		/// A tick happens only when RunPending is called at or after the due time; a true return
		/// schedules the next one, as in Xamarin.Forms.
		/// </summary>
		public static void StartTimer(TimeSpan interval, Func<bool> callback) => Dispatcher.StartTimer(interval, callback);
		/// <summary>
		/// Only records "open" plus the URI through Screen.Record; unlike Xamarin.Forms, nothing is
		/// opened.
		/// </summary>
		public static void OpenUri(Uri uri) => Screen.Record("open " + uri);

		/// <summary>
		/// useOldSizes is ignored and the call is the same as the two-argument overload.
		/// </summary>
		public static double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => GetNamedSize(size, targetElementType);
		public static double GetNamedSize(NamedSize size, Element targetElement) => GetNamedSize(size, targetElement?.GetType());
		/// <summary>
		/// Returns fixed sizes for every platform and ignores the target type (Medium gives 17, an
		/// unlisted value such as Default gives 14), whereas Xamarin.Forms asks the platform, so
		/// sizes there can vary by control and device.
		/// </summary>
		public static double GetNamedSize(NamedSize size, Type targetElementType)
		{
			switch (size)
			{
				case NamedSize.Micro: return 10;
				case NamedSize.Small: return 14;
				case NamedSize.Medium: return 17;
				case NamedSize.Large: return 22;
				case NamedSize.Body: return 16;
				case NamedSize.Header: return 96;
				case NamedSize.Title: return 24;
				case NamedSize.Subtitle: return 16;
				case NamedSize.Caption: return 12;
				default: return 14;
			}
		}
		internal static void InvokeOnBinding(Action a) { if (Dispatcher.IsMainThread) a(); else Dispatcher.Post(a); }
	}

	public static class MessagingCenter
	{
		sealed class Sub { public WeakReference Subscriber; public string Message; public Type Sender, Args; public object Source; public Action<object, object> Callback; }
		static readonly List<Sub> subs = new List<Sub>();

		static void Add(object subscriber, string message, Type sender, Type args, object source, Action<object, object> cb)
		{
			if (subscriber == null) throw new ArgumentNullException(nameof(subscriber));
			lock (subs) subs.Add(new Sub { Subscriber = new WeakReference(subscriber), Message = message, Sender = sender, Args = args, Source = source, Callback = cb });
		}
		public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
			=> Add(subscriber, message, typeof(TSender), typeof(TArgs), source, (s, a) => callback((TSender)s, (TArgs)a));
		public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
			=> Add(subscriber, message, typeof(TSender), null, source, (s, a) => callback((TSender)s));
		public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class => Remove(subscriber, message, typeof(TSender), typeof(TArgs));
		public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class => Remove(subscriber, message, typeof(TSender), null);
		static void Remove(object subscriber, string message, Type sender, Type args)
		{
			lock (subs) subs.RemoveAll(s => s.Message == message && s.Sender == sender && s.Args == args && (ReferenceEquals(s.Subscriber.Target, subscriber) || !s.Subscriber.IsAlive));
		}
		public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class => Deliver(sender, message, typeof(TSender), typeof(TArgs), args);
		public static void Send<TSender>(TSender sender, string message) where TSender : class => Deliver(sender, message, typeof(TSender), null, null);
		static void Deliver(object sender, string message, Type st, Type at, object args)
		{
			List<Sub> list;
			lock (subs) list = subs.Where(s => s.Message == message && s.Sender == st && s.Args == at && (s.Source == null || ReferenceEquals(s.Source, sender))).ToList();
			foreach (var s in list)
			{
				bool live;
				lock (subs) live = subs.Contains(s) && s.Subscriber.IsAlive;
				if (live) s.Callback(sender, args);
			}
		}
	}

	public enum DependencyFetchTarget { GlobalInstance, NewInstance }

	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public class DependencyAttribute : Attribute
	{
		public DependencyAttribute(Type implementorType) { Implementor = implementorType; }
		internal Type Implementor { get; }
	}

	public static class DependencyService
	{
		static readonly List<Type> types = new List<Type>();
		static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
		static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

		public static void Register<T>() where T : class => Register<T, T>();
		public static void Register<T, TImpl>() where T : class where TImpl : class, T { lock (types) { types.Remove(typeof(TImpl)); types.Insert(0, typeof(TImpl)); } }
		public static void RegisterSingleton<T>(T instance) where T : class { lock (types) instances[typeof(T)] = instance; }

		public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
		{
			lock (types)
			{
				Scan();
				if (fetchTarget == DependencyFetchTarget.GlobalInstance && instances.TryGetValue(typeof(T), out var o)) return (T)o;
				var impl = types.FirstOrDefault(t => typeof(T).IsAssignableFrom(t));
				if (impl == null) return null;
				var inst = (T)Activator.CreateInstance(impl, true);
				if (fetchTarget == DependencyFetchTarget.GlobalInstance) instances[typeof(T)] = inst;
				return inst;
			}
		}
		static void Scan()
		{
			foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (!scanned.Add(a) || a.IsDynamic) continue;
				foreach (var d in a.GetCustomAttributes<DependencyAttribute>()) if (!types.Contains(d.Implementor)) types.Add(d.Implementor);
			}
		}
	}

	public class Command : ICommand
	{
		readonly Action<object> execute;
		readonly Func<object, bool> canExecute;
		public Command(Action<object> execute) { this.execute = execute ?? throw new ArgumentNullException(nameof(execute)); }
		public Command(Action execute) : this(o => execute()) { if (execute == null) throw new ArgumentNullException(nameof(execute)); }
		public Command(Action<object> execute, Func<object, bool> canExecute) : this(execute) { this.canExecute = canExecute; }
		public Command(Action execute, Func<bool> canExecute) : this(o => execute(), o => canExecute()) { }
		public event EventHandler CanExecuteChanged;
		public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter);
		public void Execute(object parameter) => execute(parameter);
		public void ChangeCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
	}

	public sealed class Command<T> : Command
	{
		public Command(Action<T> execute) : base(o => execute(Cast(o))) { }
		public Command(Action<T> execute, Func<T, bool> canExecute) : base(o => execute(Cast(o)), o => canExecute(Cast(o))) { }
		static T Cast(object o) => o == null ? default : (T)TypeConversion.ConvertTo(o, typeof(T));
	}
}

namespace Xamarin.Forms.Internals
{
	// The single main-thread queue: Device.BeginInvokeOnMainThread/StartTimer post here; the host or a test pumps it (Screen.RunUntilIdle).
	public static class Dispatcher
	{
		sealed class Timer { public DateTime Due; public TimeSpan Interval; public Func<bool> Callback; public bool Fired; }
		static readonly Queue<Action> queue = new Queue<Action>();
		static readonly List<Timer> timers = new List<Timer>();
		static int mainThreadId = -1;
		static int outstanding;
		// async void operations (handlers, commands) started on the main thread and not finished yet
		internal static int Outstanding => Volatile.Read(ref outstanding);
		internal static readonly object Gate = new object();

		public static bool IsMainThread => mainThreadId == -1 || Thread.CurrentThread.ManagedThreadId == mainThreadId;

		sealed class MainContext : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state) => Dispatcher.Post(() => d(state));
			public override void Send(SendOrPostCallback d, object state) { if (IsMainThread) d(state); else Device.InvokeOnMainThreadAsync(() => d(state)).Wait(); }
			public override SynchronizationContext CreateCopy() => this;
			public override void OperationStarted() => Interlocked.Increment(ref outstanding);
			public override void OperationCompleted() { Interlocked.Decrement(ref outstanding); Dispatcher.Post(() => { }); }
		}

		// Makes the calling thread the main thread (with a SynchronizationContext that posts to the queue).
		public static void MakeMainThread()
		{
			mainThreadId = Thread.CurrentThread.ManagedThreadId;
			if (!(SynchronizationContext.Current is MainContext)) SynchronizationContext.SetSynchronizationContext(new MainContext());
		}

		internal static void Post(Action a) { lock (Gate) { queue.Enqueue(a); Monitor.PulseAll(Gate); } }
		internal static void StartTimer(TimeSpan interval, Func<bool> cb)
		{
			lock (Gate) { timers.Add(new Timer { Due = DateTime.UtcNow + interval, Interval = interval, Callback = cb }); Monitor.PulseAll(Gate); }
		}

		// Runs every queued action and due timer once; returns how many ran (repeats of periodic timers not counted).
		public static int RunPending()
		{
			int n = 0;
			while (true)
			{
				Action a = null;
				lock (Gate) { if (queue.Count > 0) a = queue.Dequeue(); }
				if (a == null) break;
				Run(a); n++;
				if (n > 10000) break;
			}
			List<Timer> due;
			var now = DateTime.UtcNow;
			lock (Gate) due = timers.Where(t => t.Due <= now).ToList();
			foreach (var t in due)
			{
				bool again = false;
				Run(() => again = t.Callback());
				if (!t.Fired) n++;
				lock (Gate) { t.Fired = true; if (again) t.Due = DateTime.UtcNow + t.Interval; else timers.Remove(t); }
			}
			return n;
		}

		internal static TimeSpan? NextTimer
		{
			get { lock (Gate) return timers.Count == 0 ? (TimeSpan?)null : timers.Min(t => t.Due) - DateTime.UtcNow; }
		}
		internal static bool HasQueued { get { lock (Gate) return queue.Count > 0; } }
		// a timer that has not fired yet (one-shot work such as a delayed load) is due within the span
		internal static bool FreshTimerWithin(TimeSpan span) { var now = DateTime.UtcNow; lock (Gate) return timers.Any(t => !t.Fired && t.Due - now <= span); }

		// Waits (up to the given time) until something is queued.
		internal static void Wait(TimeSpan t)
		{
			if (t <= TimeSpan.Zero) return;
			lock (Gate) { if (queue.Count == 0) Monitor.Wait(Gate, t); }
		}

		public static readonly List<Exception> Errors = new List<Exception>();
		static void Run(Action a)
		{
			try { a(); }
			catch (Exception e) { Errors.Add(e); Screen.Record("error: " + e.GetType().Name + ": " + e.Message); }
		}
	}
}
