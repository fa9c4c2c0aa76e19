using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ClumsyCore.Utilities;
using FundamentalLib;

namespace ClumsyCore;

public class DriveTask
{
    public bool stopToken;
    public string name;
    public int stopped_reason;
    private Thread th;
    private int stop_condition_id;
    private static int lastID;

    public static void WaitDriveTask(IEnumerable<bool> driveAction) => new DriveTask(driveAction).Wait();
    static Dictionary<int, DriveTaskStat> tasks = new Dictionary<int, DriveTaskStat>();
    static object statSync = new object();
    static object syncLastID = new object();

    public class DriveTaskStat
    {
        public string method, caller, objString;
        public DriveTask dt;
        public bool strictSync = true;
    }

    private Exception my_exception;
    private readonly int thisID;
    /// <summary>
    /// terminate this drive operation
    /// </summary>
    public void Stop()
    {
        // Stop blocks until the drive thread pulses at its end; a second call returns at once
        // because stopToken is already set, and stopped_reason -2 marks a manual stop.
        lock (wait)
        {
            if (stopToken) return;
            stopToken = true;
            stopped_reason = -2;
            Monitor.Wait(wait);
        }
    }
    object wait = new object();
    /// <summary>
    /// Creates a new drive operation.
    /// </summary>
    /// <param name="driveAction">A function that determines whether to continue driving. It can control the driving status of a simulated car .</param>
    /// <param name="customName">The name of the task. If this parameter is not specified, the full name of the class of the method will be used.</param>
    public DriveTask(IEnumerable<bool> driveAction, string customName = null, bool strictSync = true)
    {
        lock (syncLastID)
        {
            lastID++;
            thisID = lastID;
        }
        // Without a custom name, the iterator's generated class name is used, prefixed by its
        // declaring type when there is one.
        name = customName ?? driveAction.GetType().DeclaringType?.FullName + "." + driveAction.GetType().Name;
        DLog.Log($"Starting new drive task {name}(id={thisID})");
        try
        {
            DriveTaskStat stat = null;
            lock (statSync)
            {
                var classInfo = driveAction.GetType();
                // Iterator classes expose the captured instance in a field whose name ends in
                // "this"; its fields are logged as the task's parameters, otherwise only the
                // declaring type name is recorded.
                var paramInfos = classInfo.GetFields().Where(p => p.Name.EndsWith("this"));
                string paramStr = "";
                if (paramInfos.Any())
                {
                    var field = paramInfos.First();
                    var driveObj = field.GetValue(driveAction);
                    DLog.Log($"Drive task {name}(id={thisID}), full param:\r\n{driveObj.DepackObject()}");
                    paramStr = string.Join(",", driveObj.GetType().GetFields().Select(p => $"{p.Name}={p.GetValue(driveObj)}"));
                }
                else
                {
                    paramStr = classInfo.DeclaringType?.FullName;
                }

                string caller = new System.Diagnostics.StackTrace().ToString();
                // The task is registered before its thread starts, so WaitAll and GetRunningTasks
                // can see it even before the first step runs.
                tasks.Add(thisID, stat = new DriveTaskStat() { method = classInfo.FullName, objString = paramStr, caller = caller, strictSync = strictSync,dt = this });
            }
            


            th = new Thread(() =>
            {
                DLog.Log($"DriveTask {name}(id={thisID}) started on thread {Thread.CurrentThread.ManagedThreadId}");
                try
                {
                    using (var step = driveAction.GetEnumerator())
                        while (!stopToken && step.MoveNext())
                        {
                            lock (wait)
                            {
                                // A step yielding false sets the stop flag under the wait lock, so
                                // a concurrent Stop or DoUntil sees a consistent value; the loop
                                // then exits before the next MoveNext.
                                stopToken |= !step.Current;
                            }

                            if (!step.Current) stopped_reason = 0; //it ends normally
                            var curr = DateTime.Now;
                            // The elapsed time is measured from a timestamp taken on the line
                            // before, so it is near zero and each step sleeps about the full
                            // DriveTaskInterval regardless of how long MoveNext took.
                            int dt = (int)(Configuration.conf.DriveTaskInterval - (DateTime.Now - curr).TotalMilliseconds);
                            if (dt > 0) Thread.Sleep(dt);
                        }
                    DLog.Log($"Drive task {name}(id={thisID}) finished, reason={stopped_reason}");
                }
                catch (Exception e)
                {
                    DLog.Log($"DriveTask {name}(id={thisID}) exception: {e.FormatEx()}");
                    stopped_reason = -1;
                    my_exception = e;
                }


                // Setting stopToken and pulsing under the same lock wakes every Stop and Wait
                // caller blocked in Monitor.Wait; this runs both after a normal end and after an
                // exception.
                lock (wait)
                {
                    stopToken = true;
                    Monitor.PulseAll(wait);
                }
                lock (statSync)
                {
                    tasks.Remove(thisID);
                }
            })
            { Priority = ThreadPriority.AboveNormal, Name = "DriveTask-" + name };
            th.Start();
        }
        catch (Exception e)
        {
            DLog.Log("Exception on creating drivetask, " + e.FormatEx());
            // The task ends here as a failed one, so Wait rethrows and Stop returns.
            stopped_reason = -1;
            my_exception = e;
            stopToken = true;
            lock (statSync) tasks.Remove(thisID);
        }
    }
    /// <summary>
    /// When the condition is true, the current operation ends.
    /// </summary>
    /// <param name="condition">The judgment function when the current drive operation ends</param>
    public void DoUntil(IEnumerable<bool> condition)
    {
        // Each DoUntil call gets the next id, starting at 1, and that id becomes stopped_reason
        // when its condition yields true, telling apart which condition ended the task.
        var id = ++stop_condition_id;
        Task.Factory.StartNew(() =>
        {
            using (var step = condition.GetEnumerator())
                while (!stopToken && step.MoveNext())
                {
                    if (step.Current) stopped_reason = id;
                    lock (wait)
                    {
                        stopToken |= step.Current;
                    }
                }
        });
    }



    /// <summary>
    /// Is this drive operation ended.
    /// </summary>
    public bool IsEnd => stopToken;
    /// <summary>
    /// Waits until this driving operation is finished.
    /// </summary>
    public void Wait()
    {
        DLog.Log($"Start waiting for DriveTask {name}(id={thisID})");
        var t = DateTime.Now;
        while (true)
        {
            // stopToken is checked before locking so a task that already ended is not waited
            // for; a Monitor.Wait timeout after 10 s only logs the caller's stack and loops.
            if (stopToken) break;
            lock (wait)
            {
                if (Monitor.Wait(wait, 10000)) break;

                string s = new System.Diagnostics.StackTrace(1, true).BetterStackTrace();
                DLog.Log($"Waiting for DriveTask {name}(id={thisID}), time={(DateTime.Now-t).TotalSeconds:0.0}s, str={s}");
            }
        }
        

        // Only a task that ended by exception rethrows here, wrapping the original as the inner
        // exception.
        if (stopped_reason == -1) throw new Exception("DriveTask failed, msg=" + my_exception.Message, my_exception);
        
    }
     
    [MethodMember(desc ="显示当前运行的所有DriveTask", name="显示DriveTask")]
    public static void ShowTasks()
    {
        lock (statSync)
        {
            Console.WriteLine("Show all running drivetasks:");
            Console.WriteLine(string.Join("\r\n----\r\n", tasks.Select(task => $"DriveTask {task.Key}: {task.Value.method}, called from:\r\n{task.Value.caller}, object:{task.Value.objString}")));
        }
        UI.ShowMessage("已在命令行窗口显示DriveTask并暂停，点击确认继续运行");
    }


    /// <summary>
    /// Get an array of running DriveTask objects.
    /// </summary>
    /// <returns>array of running DriveTask objects</returns>
    public static DriveTask[] GetRunningTasks()
    {
        lock(statSync)
        {
            return tasks.Values.Select(p=>p.dt).ToArray();
        }
    }


    /// <summary>
    /// Waits until all DriveTask running when this method calls finish.
    /// </summary>
    /// <param name="syncedQueue">sync method name that should be waited</param>
    public static void WaitAll(string syncedQueue = null)
    {
        while (true)
        {
            DriveTaskStat[] driveTasks;
            lock (statSync)
            {
                // Only tasks created with strictSync true are waited for; the snapshot is retaken
                // every second until none remain, including tasks started meanwhile.
                driveTasks = tasks.Where(p => p.Value.strictSync).Select(p => p.Value).ToArray();
                if (driveTasks.Length == 0) break;
            }
            Console.WriteLine("Waiting for DriveTasks:" + string.Join(",", driveTasks.Select(p => $"{p.dt.thisID}({p.dt.name})")));
            Thread.Sleep(1000);
        }
    }
    /// <summary>
    /// Kills all running DriveTasks.
    /// </summary>
    /// <returns>Killed tasks</returns>
    public static int KillAll(Func<string, bool> testFunc = null)
    {
        List<(int id, string name, DriveTask dt)> pairs;
        int c;
        if (testFunc == null)
        {
            lock (statSync)
            {
                c = tasks.Count;
                pairs = tasks.Select(kvp => (id: kvp.Key, name: kvp.Value.dt.name, dt: kvp.Value.dt)).ToList();
            }
        }
        else // filter
        {
            List<KeyValuePair<int, DriveTaskStat>> l;
            lock (statSync) l = tasks.Where(kvp => testFunc(kvp.Value.dt.name)).ToList();
            c = l.Count;
            pairs = l.Select(kvp => (id: kvp.Key, name: kvp.Value.dt.name, dt: kvp.Value.dt)).ToList();
        }
        // Each Stop blocks until that task's thread finishes, so the tasks are stopped one after
        // another.
        foreach (var pair in pairs) pair.dt.Stop();
        DLog.Log(c > 0 ? $"{c} tasks killed! id & name list:\r\n{string.Join("\n", pairs.Select(pair => $"id:{pair.id}|name:{pair.name}"))}" : "no task killed!");
        return c;
    }

    /// <summary>
    /// Waits until DriveTask running at the call of this method finishes.
    /// </summary>
    public static void WaitCurrentAllTasks()
    {
        int[] ids;
        lock (statSync)
        {
            // Only ids present at call time are waited for; tasks started later are ignored.
            ids = tasks.Keys.ToArray();
        }
        while (true)
        {
            lock (statSync)
            {
                if (ids.All(id => !tasks.ContainsKey(id))) break;
            }
            Thread.Sleep(1000);
            Console.WriteLine("Waiting for DriveTasks:" + string.Join(",", ids));
        }
    }
}
