// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
// The plain runtime under the stand-in: the clock moves, alarms fire in time order, and script tasks
// (each sim's interactions, each task given to Simulator.AddObject) run one at a time on their own
// threads, handing control back to the host whenever they sleep.
using System;
using System.Collections.Generic;
using System.Threading;
using Sims3.Gameplay.Utilities;

namespace Sims3.SimIFace
{
    public static class ScriptRuntime
    {
        private sealed class ScriptTask
        {
            public string Name;
            public object Key;
            public long WakeAt;
            public bool Done;
            public readonly SemaphoreSlim Resume = new SemaphoreSlim(0);
        }

        private static readonly List<ScriptTask> sTasks = new List<ScriptTask>();
        private static readonly SemaphoreSlim sHostTurn = new SemaphoreSlim(0);
        [ThreadStatic] private static ScriptTask tCurrent;
        /// <summary>Told of each error that ends a script task's work, as the game's script error log is.</summary>
        public static Action<string, Exception> OnScriptError;

        /// <summary>Starts a script task; it first runs when the host next lets time move.</summary>
        public static void StartTask(string name, object key, Action body)
        {
            ScriptTask task = new ScriptTask { Name = name, Key = key, WakeAt = SimClock.CurrentTicks };
            Thread thread = new Thread(delegate ()
            {
                task.Resume.Wait();
                tCurrent = task;
                try { body(); }
                catch (Exception e) { ReportError(task.Name, e); }
                finally { task.Done = true; sHostTurn.Release(); }
            });
            thread.IsBackground = true;
            thread.Name = name;
            sTasks.Add(task);
            thread.Start();
        }

        public static void ReportError(string name, Exception e)
        {
            if (OnScriptError != null) OnScriptError(name, e);
        }

        /// <summary>The running task waits the given ticks (at least one); on the host's own thread nothing waits.
        /// Sleep(0) yields one simulator frame, which takes real time as in the game at normal speed (a tick a 60th of a second),
        /// so a script that polls the wall clock with it sees real time pass.</summary>
        public static void Sleep(uint ticks)
        {
            ScriptTask task = tCurrent;
            if (task == null) return;
            if (ticks == 0) Thread.Sleep(1000 / 60);
            task.WakeAt = SimClock.CurrentTicks + Math.Max(1L, (long)ticks);
            sHostTurn.Release();
            task.Resume.Wait();
        }

        /// <summary>A task that sleeps on the given key runs again at the current tick.</summary>
        public static void Wake(object key)
        {
            foreach (ScriptTask task in sTasks)
                if (ReferenceEquals(task.Key, key) && task != tCurrent && task.WakeAt > SimClock.CurrentTicks) task.WakeAt = SimClock.CurrentTicks;
        }

        private static void RunTask(ScriptTask task)
        {
            task.Resume.Release();
            sHostTurn.Wait();
            if (task.Done) sTasks.Remove(task);
        }

        /// <summary>Runs what is due at the current tick: new tasks, due alarms, woken tasks, until all wait.</summary>
        public static void RunDue()
        {
            for (int pass = 0; pass < 10000; pass++)
            {
                bool ran = false;
                while (Simulator.sPendingTasks.Count > 0)
                {
                    ITask pending = Simulator.sPendingTasks.Dequeue();
                    StartTask(pending.GetType().Name, pending, pending.Simulate);
                }
                while (AlarmManager.Global.FireOneDue()) ran = true;
                foreach (ScriptTask task in sTasks.ToArray())
                {
                    if (task.Done || task.WakeAt > SimClock.CurrentTicks) continue;
                    RunTask(task);
                    ran = true;
                }
                if (!ran && Simulator.sPendingTasks.Count == 0) return;
            }
        }

        private static long NextDue()
        {
            long next = AlarmManager.Global.NextDue();
            foreach (ScriptTask task in sTasks) if (!task.Done && task.WakeAt < next) next = task.WakeAt;
            return next;
        }

        /// <summary>Lets game time pass: the clock jumps from one due alarm or task to the next.</summary>
        public static void Advance(long ticks)
        {
            long end = SimClock.CurrentTicks + Math.Max(0L, ticks);
            RunDue();
            while (true)
            {
                long next = NextDue();
                if (next > end) break;
                if (next > SimClock.CurrentTicks) SimClock.CurrentTicks = next;
                RunDue();
            }
            SimClock.CurrentTicks = end;
            RunDue();
        }
    }
}
