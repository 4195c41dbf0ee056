// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
// Script tasks, export files and the world's events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Sims3.SimIFace
{
    /// <summary>A script task that the simulator runs once its turn comes.</summary>
    public interface ITask { void Simulate(); }

    public static partial class Simulator
    {
        public sealed class ObjectInitParameters { }

        public static readonly Queue<ITask> sPendingTasks = new Queue<ITask>();
        /// <summary>The folder that export files are written into; the host names it.</summary>
        public static string ExportFolder = ".";
        public static Action<string> OnExportFileWritten;
        private static readonly Dictionary<uint, string> sOpenFiles = new Dictionary<uint, string>();
        private static uint sNextHandle = 1;
        private static ulong sNextTaskId = 1;

        public static ObjectGuid AddObject(ITask task)
        {
            sPendingTasks.Enqueue(task);
            return new ObjectGuid(sNextTaskId++);
        }

        public static void Sleep(uint ticks) { ScriptRuntime.Sleep(ticks); }

        /// <summary>Opens a new file named from the prefix and a counter; handle stays 0 on failure.</summary>
        public static bool CreateExportFile(ref uint handle, string name)
        {
            try
            {
                Directory.CreateDirectory(ExportFolder);
                string path = Path.Combine(ExportFolder, name + sNextHandle.ToString("D4") + ".txt");
                File.WriteAllText(path, "");
                handle = sNextHandle++;
                sOpenFiles[handle] = path;
                return true;
            }
            catch (IOException) { handle = 0; return false; }
        }

        public static bool AppendToScriptErrorFile(uint handle, char[] text)
        {
            string path;
            if (text == null || !sOpenFiles.TryGetValue(handle, out path)) return false;
            string written = new string(text);
            int end = written.IndexOf('\0');
            File.AppendAllText(path, end < 0 ? written : written.Substring(0, end), Encoding.ASCII);
            return true;
        }

        public static bool CloseScriptErrorFile(uint handle)
        {
            string path;
            if (!sOpenFiles.TryGetValue(handle, out path)) return false;
            sOpenFiles.Remove(handle);
            if (OnExportFileWritten != null) OnExportFileWritten(path);
            return true;
        }
    }

    public partial struct ResourceKey
    {
        public override string ToString() { return TypeId.ToString("X8") + ":" + GroupId.ToString("X8") + ":" + InstanceId.ToString("X16"); }
    }

    public static partial class World
    {
        public sealed class OnObjectPlacedInLotEventArgs : EventArgs
        {
            public ObjectGuid ObjectId;
            public ulong LotId;
            public OnObjectPlacedInLotEventArgs(ObjectGuid objectId, ulong lotId) { ObjectId = objectId; LotId = lotId; }
        }

        public static EventHandler sOnWorldLoadFinishedEventHandler;
        public static EventHandler sOnWorldQuitEventHandler;
        public static EventHandler OnObjectPlacedInLotEventHandler;
    }
}
