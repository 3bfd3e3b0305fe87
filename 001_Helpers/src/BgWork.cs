/* Функция для выполнения фоновой работы со стадией пре- и пост-обработки, как часть пользовательского интерфейса
 */

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;

namespace Helpers {
  /// <summary>
  /// Queues named jobs and runs them one at a time on a single BackgroundWorker. Do enqueues a job
  /// and starts it only when idle. Each completion runs the job's Post step and then starts the
  /// next job, so IsBusy stays true from the first job until the queue is empty.
  /// </summary>
  [DebuggerStepThrough]
  public class BgWork : Component, INotifyPropertyChanged {
    // CONTEXT SENSITIVE SETTINGS

    /// <summary>
    /// форма, которая будет отключена (для элементов управления), пока выполняется фоновая работа
    /// </summary>
    private Form _masterControl;

    /// <summary>
    /// Created on first use when ShowThrobber is set and reused for later jobs; when the queue
    /// empties it is hidden, not disposed.
    /// </summary>
    private Control throbber;

    #region IBusy
    private bool _isBusy;

    #endregion



    #region Influence Recipient

    [
    Browsable(true),
    DefaultValue(false)
    ]
    public bool ShowThrobber {get;set;}

    [
    Browsable(true),
    DefaultValue(null)
    ]
    public Form MasterControl {
      get {return _masterControl;}
      set {
        if(!ReferenceEquals(_masterControl,value)) {
          _masterControl=value;
          OnPropertyChanged("MasterControl");
        }
      }
    }

    [
    Browsable(true),
    DefaultValue(null),
    Description("Время в мс, после которого произойдёт событие OperationTimeout")
    ]
    public int? Timeout { get; set; }

    void OnPropertyChanged(params string[] p) {
      var changed = PropertyChanged;
      if(changed != null) {
        foreach(var prop in p)
          changed(this, new PropertyChangedEventArgs(prop));
      }
    }
    #endregion

    #region IBusy

    static readonly PropertyChangedEventArgs IsBusyProperty=new PropertyChangedEventArgs("IsBusy");
    static readonly PropertyChangedEventArgs IsIdleProperty=new PropertyChangedEventArgs("IsIdle");

    [Browsable(false)]
    public bool IsBusy {
      get {return _isBusy;}
      private set {
        // Events fire only on a real change, and IsIdle is raised together with IsBusy, so
        // bindings to IsIdle (see BindMasterControlEnabled) stay in step.
        if(_isBusy!=value) {
          _isBusy=value;
          var changed=PropertyChanged;
          if(changed != null) {
            changed(this, IsBusyProperty);
            changed(this, IsIdleProperty);
          }
        }
      }
    }

    [Browsable(false)]
    public bool IsIdle {
      get {return !IsBusy;}
      private set {IsBusy=!value;}
    }
    #endregion

    // EVENTS

    public class BackgroundOperationEventArgs : EventArgs {
      public string Name { get; private set; }
      public BackgroundOperationEventArgs(string name) { Name=name; }

    }

    public class BackgroundOperationErrorEventArgs : BackgroundOperationEventArgs {
      public Exception Exception { get; private set; }
      public BackgroundOperationErrorEventArgs(string Name, Exception E) : base(Name) { Exception=E; }
    }

    public event EventHandler<BackgroundOperationErrorEventArgs> Error;

    public event EventHandler<BackgroundOperationEventArgs> OperationTimeout;

    // WORK QUEUE

    class work {
      static int counter;
      public readonly AsyncOperation asyncOperation;

      public string Name;
      /// <summary>
      /// Comes from a static counter shared by every BgWork, so numbers keep growing across
      /// instances; only ToString uses it.
      /// </summary>
      public readonly int Number=counter++;
      public Action Work, Post;
      public Exception Exception;
      public work() {
        // Created on the thread that builds the work, which is the caller of Do, so later posts
        // through it (OperationTimeout) run in that thread's synchronization context.
        asyncOperation=AsyncOperationManager.CreateOperation(this);
      }

      public override string ToString() {
        return string.Format("work#{0}({1})", Number, Name);
      }
    }

    // service objects
    readonly Queue<work> tasks=new Queue<work>();
    readonly BackgroundWorker worker = new BackgroundWorker();

    public BgWork() {
      // Specify event handlers.
      worker.DoWork += worker_DoWork;
      worker.RunWorkerCompleted += worker_RunWorkerCompleted;
    }

    #region Current work
    /// <summary>
    /// Holds the one running job: it is set on the caller's thread before RunWorkerAsync, then read
    /// by worker_DoWork on the background thread and by worker_RunWorkerCompleted.
    /// </summary>
    work current_work;

    private work Current_work {
      get {return current_work;}
      set {current_work=value;}
    }
    #endregion

    /// <summary>
    /// Запускает следующую работу из очереди или завершает работу, если очередь пуста
    /// </summary>
    void process_next_task() {
      if(tasks.Any()) {
        var w=tasks.Dequeue();

        // RunWorkerAsync cannot start while the worker still runs; this check raises
        // ApplicationException instead, after the item has already left the queue.
        if(worker.IsBusy)
          throw new ApplicationException();

        Current_work=w;
        IsBusy=true;

        worker.RunWorkerAsync(w);

        // Requires MasterControl to be set, because its size is used to place the throbber.
        if(ShowThrobber) {
          if(throbber==null) {
            throbber=new Winforms.Throbber();
          }
          if(!throbber.Created)
            throbber.CreateControl();

          throbber.Hide();
          var frm=MasterControl;
          throbber.Parent=frm;
          // Centres the throbber in the form, clamped at zero: a form 800 wide with a throbber 375
          // wide gives X = (800-375)/2 = 212, while a form 300 wide gives -37, which is clamped to
          // 0.
          throbber.Location=new Point {
            X=Math.Max(0,(frm.Width-throbber.Width)/2),
            Y=Math.Max(0,(frm.Height-throbber.Height)/2),
          };
          throbber.BringToFront();
          throbber.Text=w.Name+"...";
          throbber.Show();
        }
 
      } else {
        // окончание работы
        if(throbber!=null && !throbber.IsDisposed){
          throbber.Hide();
        }
        // This is the only place IsBusy turns false, once the last completion finds the queue
        // empty.
        IsBusy=false;
      }
    }

    void Do(work work) {
      tasks.Enqueue(work);
      // If a job is already running, the new one stays queued until worker_RunWorkerCompleted
      // starts it.
      if(IsIdle)
        process_next_task();
    }


    public void Do(string Name, Action A) {
      Do(Name, A, null);
    }

    public void Do(string Name, Action W, Action Post) {
      Do(new work { Name=Name, Work=W, Post=Post });
    }

    public void Do<T>(string Name, Func<T> W, Action<T> Post) {
      // Both lambdas capture tmp: the work lambda stores the result of W on the background thread,
      // and Post reads it after completion. Post is skipped when W throws, so it never sees the
      // default left by a failed W.
      T tmp = default(T);
      Do(Name, () => tmp = W(), () => Post(tmp));
    }


    [System.Diagnostics.DebuggerNonUserCode()]
    [System.Diagnostics.DebuggerStepperBoundary()]
    void worker_DoWork(object sender, DoWorkEventArgs e) {
      var thr = Thread.CurrentThread;
      thr.IsBackground=true;
      // Reads the shared Current_work rather than e.Argument; a pool thread that already has a
      // name keeps it.
      var wrk = Current_work;
      if(thr.Name == null)
        thr.Name = wrk.Name;

      System.Threading.Timer timeout = null;
      if(Timeout!=null) {
        // One-shot timer (period -1) that fires after Timeout ms and raises OperationTimeout
        // without stopping the job; the finally block disposes it if the job ends first.
        timeout = new System.Threading.Timer(time_is_up, wrk, Timeout.Value, -1);
      }
      try {
        wrk.Work();
      } catch(Exception ex) {
        // Stored on the work instead of rethrown, so worker_RunWorkerCompleted finds it in
        // w.Exception.
        wrk.Exception=ex;
      } finally {
        if(timeout!=null) {
          timeout.Dispose();
          timeout=null;
        }
      }
    }

    /// <summary>
    /// вызывает событие OperationTimeout
    /// </summary>
    void time_is_up(object state) {
      var work=(work) state;
      var op_timeout=OperationTimeout;
      if(op_timeout!=null) {
        // Posted through the work's AsyncOperation, so handlers run in the context that queued the
        // job rather than on the timer thread.
        work.asyncOperation.Post((a) => op_timeout(this, new BackgroundOperationEventArgs(work.Name)), work);
      }
    }

    void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
      var w = Current_work;

      // Prefers the exception captured in worker_DoWork and falls back to e.Error. With no Error
      // subscriber the failure is dropped, and Post is skipped in either case.
      Exception err=w.Exception ?? e.Error;

      // ошибка работы - вызываем  событие
      if(err != null && Error != null)
        Error(this, new BackgroundOperationErrorEventArgs(w.Name,err));

      // запускаем метод пост-обработки
      if(err==null && w.Post != null)
        try {
          // Exceptions from Post also go to Error, and the queue continues afterwards.
          w.Post();
        } catch(Exception ex) {
          // ошибка пост-обработки - вызываем событие
          if(Error != null)
            Error(this, new BackgroundOperationErrorEventArgs(w.Name, ex));
        }

      // Cleared before process_next_task, which sets it again if another job is waiting.
      Current_work=null;

      // если есть ещё работа - выполняем
      process_next_task();
    }


    #region Предварительно сделанные связывания INotifyPropertyChanged

    /// <summary>
    /// Связывает IsIdle->MasterControl.Enabled
    /// Используйте для блокирования формы, когда выполняется фоновая работа
    /// </summary>
    public void BindMasterControlEnabled() {
      // DataSourceUpdateMode.Never stops the form from writing Enabled back into IsIdle;
      // MasterControl must be set before this is called.
      MasterControl.DataBindings.Add("Enabled", this, "IsIdle", true, DataSourceUpdateMode.Never);
    }

    /// <summary>
    /// Блокирует указанные элементы управления на время выполнения работы
    /// </summary>
    public void Bind_Idle_to_Enabled(params Control[] C) {
      foreach(var ctl in C)
        ctl.DataBindings.Add("Enabled", this, "IsIdle", true, DataSourceUpdateMode.Never);
    }

    #endregion

    public event PropertyChangedEventHandler PropertyChanged;

  }

  /// <summary>
  /// The message combines the operation name with inner.Message, so inner must not be null.
  /// </summary>
  [Serializable()]
  public class BgWorkException : Exception {
    public BgWorkException(string Name, Exception inner)
      : base(string.Format("Ошибка при выполнении операции '{0}': {1}", Name, inner.Message), inner) {
    }
  }
}
